/*
 * Draws a weekly Gantt chart: one row per appointment that has a time span, sorted by start, with
 * a vehicle tag on the left and, on the right, one equal star column per shown day. The local Col
 * function turns a time into a position measured in days, clamping the time of day to the shop's
 * hours h0..h1. Each appointment row is its own three-column star grid whose widths place the chip
 * at that position, and the now-line overlay uses the same technique. Clicking a chip raises Open
 * with that appointment, and every Show call rebuilds Content from scratch.
 */
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeltaLix.Talleres.Controls;

/// <summary>Gantt semanal profesional por día.</summary>
public sealed class WeekGantt : UserControl
{
    /// <summary>
    /// Raised with the appointment whose chip was clicked; with no handler attached, clicks do
    /// nothing.
    /// </summary>
    public event Action<Appointment>? Open;

    /// <summary>
    /// Compact narrows the tag column, the row heights and the chip margins.
    /// </summary>
    public void Show(DateTime week, IReadOnlyList<Appointment> items, Shop shop, DateTime now, bool compact = false)
    {
        Strings s = AppState.S;
        (int h0, int h1) = Rules.DayHours(shop.OpeningHours);
        List<DateTime> days = Rules.ShownDays(week, items, Rules.WorkingDays(shop.OpeningHours));
        // Appointments without a Span are left out, and sorting by start makes the row order
        // follow time.
        List<Appointment> timed = items.Where(a => a.Span().HasValue).OrderBy(a => a.Span()!.Value.From).ToList();
        if (timed.Count == 0 || days.Count == 0) { Content = Ui.Secondary(s.T("agenda.ganttEmpty"), center: true); return; }
        Grid g = new() { ColumnSpacing = 0 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(compact ? 280 : 320) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 holds the day header and each timed appointment gets one auto row below it.
        foreach (var _ in timed) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = compact ? 48 : 56 });
        // Body holds only the day gridlines and sits under the rows, so it is kept out of pointer
        // input.
        Grid body = new() { IsHitTestVisible = false };
        Grid header = new();
        for (int i = 0; i < days.Count; i++)
        {
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Border gridline = new() { BorderBrush = Ui.Brush("DividerStrokeColorDefaultBrush"), BorderThickness = new Thickness(1, 0, 0, 0) };
            Grid.SetColumn(gridline, i);
            body.Children.Add(gridline);
            bool isToday = days[i].Date == now.Date;
            TextBlock day = Ui.Text(s.DayShort(days[i]), isToday ? "BodyStrongTextBlockStyle" : "BodyTextBlockStyle");
            day.Margin = new Thickness(8, 0, 0, 8);
            if (isToday) day.Foreground = Ui.Brush("AccentTextFillColorPrimaryBrush");
            Grid.SetColumn(day, i);
            header.Children.Add(day);
        }
        Grid.SetColumn(header, 1);
        g.Children.Add(header);
        Grid.SetColumn(body, 1);
        Grid.SetRow(body, 1);
        Grid.SetRowSpan(body, timed.Count);
        g.Children.Add(body);
        // The integer part of the result is the index of the first shown day that ends after the
        // given time, and the fraction is that time's share of h0..h1, clamped to 0..1. For
        // example, with h0=8 and h1=18, 13:00 on the second shown day gives 1 + 5/10 = 1.5. Times
        // after the last day give days.Count, and a time falling before a shown day, such as on a
        // skipped day, gives that day's start.
        double Col(DateTime at)
        {
            int i = days.FindIndex(d => at < d.AddDays(1));
            if (i < 0) return days.Count;
            DateTime d0 = days[i];
            if (at < d0) return i;
            double h = at.Hour + at.Minute / 60.0;
            return i + Math.Min(1, Math.Max(0, (h - h0) / (h1 - h0)));
        }
        double nowCol = Col(now);
        // The line is drawn only when now falls strictly inside the shown range.
        if (nowCol > 0 && nowCol < days.Count)
        {
            Grid line = new() { IsHitTestVisible = false };
            // The two star widths split the area in the ratio nowCol to the remainder, so the
            // left-aligned line in the second column lands at nowCol. For example, nowCol 2.3 of 5
            // days gives 2.3* and 2.7*.
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(nowCol, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(days.Count - nowCol, GridUnitType.Star) });
            Border nowLine = new() { Width = 2, HorizontalAlignment = HorizontalAlignment.Left, Background = Ui.Brush("AccentFillColorDefaultBrush") };
            Grid.SetColumn(nowLine, 1);
            line.Children.Add(nowLine);
            Grid.SetColumn(line, 1);
            Grid.SetRow(line, 1);
            Grid.SetRowSpan(line, timed.Count);
            g.Children.Add(line);
        }
        for (int i = 0; i < timed.Count; i++)
        {
            Appointment target = timed[i];
            Border rule = new() { BorderBrush = Ui.Brush("DividerStrokeColorDefaultBrush"), BorderThickness = new Thickness(0, 0, 0, 1), IsHitTestVisible = false };
            Grid.SetRow(rule, i + 1); Grid.SetColumnSpan(rule, 2); g.Children.Add(rule);
            Grid tag = VehicleTag.Build(target.Vehicle, target.Client?.Name, target.Client?.Name);
            tag.Margin = new Thickness(0, 6, 12, 6);
            Grid.SetRow(tag, i + 1); g.Children.Add(tag);
            (DateTime start, DateTime end) = target.Span()!.Value;
            // A minimum width of 0.04 day keeps zero-length or fully clamped spans visible.
            double s0 = Col(start), s1 = Math.Max(s0 + 0.04, Col(end));
            Grid row = new();
            // The chip sits in the middle column. Max(0, …) keeps the outer star widths from going
            // negative.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, s0), GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(s1 - s0, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, days.Count - s1), GridUnitType.Star) });
            Button chip = new() { Style = Ui.EventStyle(target.Status), Margin = new Thickness(1, compact ? 8 : 10, 1, compact ? 8 : 10), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 6, 0) };
            AutomationProperties.SetName(chip, target.Title);
            string label = string.IsNullOrEmpty(target.Title) ? s.T($"agenda.status.{target.Status}") : target.Title;
            TextBlock labelText = Ui.Text(label, "CaptionTextBlockStyle");
            labelText.VerticalAlignment = VerticalAlignment.Center;
            labelText.IsHitTestVisible = false;
            // The label width is estimated at 0.075 day per character plus 0.25. For example, 10
            // characters needs 1.0 day.
            double chipW = s1 - s0, labelW = label.Length * .075 + .25;
            // The label goes inside the chip when it fits. Otherwise it goes after the chip if
            // there is room there, or more room after than before, unless it would cross the
            // now-line while it fits before. In every other case it goes before the chip,
            // right-aligned.
            if (chipW >= labelW)
            {
                labelText.Margin = new Thickness(12, 0, 4, 0);
                if (target.Status == "done") labelText.Foreground = Ui.Brush("TextFillColorSecondaryBrush");
                Grid.SetColumn(labelText, 1);
            }
            else if ((days.Count - s1 >= labelW || days.Count - s1 >= s0) && !(nowCol > s1 && nowCol < s1 + labelW && s0 >= labelW))
            {
                labelText.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(labelText, 2);
            }
            else
            {
                labelText.Margin = new Thickness(0, 0, 8, 0);
                labelText.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(labelText, 0);
            }
            // The tooltip joins the title and the status text on separate lines, skipping
            // whichever is empty.
            ToolTipService.SetToolTip(chip, string.Join("\n", new[] { target.Title, s.T($"agenda.status.{target.Status}") }.Where(x => !string.IsNullOrEmpty(x))));
            chip.Click += (_, _) => Open?.Invoke(target);
            Grid.SetColumn(chip, 1);
            row.Children.Add(chip); row.Children.Add(labelText);
            Grid.SetRow(row, i + 1); Grid.SetColumn(row, 1);
            g.Children.Add(row);
        }
        Content = g;
    }
}
