using System;
using System.Collections.Generic;
using System.Linq;
using TeltaLix.Talleres.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TeltaLix.Talleres.Controls;

/// <summary>
/// Week view with one dated column per day and an hour ruler on the left, so you can see where an
/// event starts and how long it runs.
/// </summary>
public sealed class WeekCalendar : UserControl
{
    private const double HourPx = 72;      // same as the day view's ruler: minutes land at the same height either way
    private const double EventMinPx = 72;  // shorter than an hour still gets ~the height of a short sentence
    private const double LaneMinPx = 140;  // so overlapping events stay readable on narrow screens

    public event Action<Appointment>? Open;
    public event Action<DateTime>? New; // start of a free slot

    public void Show(DateTime week, IReadOnlyList<Appointment> items, Shop shop, DateTime now)
    {
        Strings t = AppState.S;
        var (h0, h1) = Rules.DayHours(shop.OpeningHours);
        var days = Rules.ShownDays(week, items, Rules.WorkingDays(shop.OpeningHours));

        // Layout runs before drawing: it needs each overlapping event's lane *before* laying out any of
        // them, so everything has to be placed first and then drawn.
        var perDay = new List<(List<Placed> placed, int lanes)>();
        foreach (var day in days)
        {
            var open = day.AddHours(h0);
            var close = day.AddHours(h1);

            // Every visit that *overlaps* this day, cut down to today's slice.
            var spans = new List<(Appointment appt, DateTime start, DateTime end, Part part)>();
            foreach (var x in items)
            {
                var s = x.Span();
                if (s is null) continue;
                var (a, b) = s.Value;
                // Spans are half-open: a visit ending exactly at midnight does not reach the next
                // day.
                if (a >= day.AddDays(1) || b <= day) continue;   // doesn't reach this day at all
                // Start marks the first day of a visit, which is also the only day of a same-day
                // visit. End marks the last day of a multi-day visit, and Middle marks the days
                // fully covered in between.
                var part = a >= day ? Part.Start
                                    : (b < day.AddDays(1) ? Part.End : Part.Middle);
                // Each slice is clipped to [day, next midnight).
                spans.Add((x, a > day ? a : day, b < day.AddDays(1) ? b : day.AddDays(1), part));
            }

            var ends = new List<DateTime>();   // the end time in each lane → one-pass lane assignment
            var placed = new List<Placed>();
            // Slices are clipped again to opening hours, and a slice lying wholly outside them is
            // dropped.
            foreach (var x in spans
                         .Select(x => (appt: x.appt, start: x.start < open ? open : x.start, end: x.end > close ? close : x.end, part: x.part))
                         .Where(x => x.end > x.start)
                         .OrderBy(x => x.start))
            {
                // Greedy lane assignment: in start order, each event takes the first lane already
                // free at its start, or else opens a new lane.
                var lane = ends.FindIndex(endAt => endAt <= x.start);
                if (lane < 0) { lane = ends.Count; ends.Add(DateTime.MinValue); }
                // A lane stays busy for at least an hour from the start, because a drawn box is at
                // least EventMinPx (one hour) tall. A 9:00–9:15 event holds its lane until 10:00,
                // so the next box in that lane never overlaps it.
                ends[lane] = x.end > x.start.AddHours(1) ? x.end : x.start.AddHours(1);
                placed.Add(new Placed(x.appt, x.start, x.end, x.part, lane));
            }
            // At least one lane, so a day with no events still gets a column.
            perDay.Add((placed, Math.Max(1, ends.Count)));
        }

        // ─── Grid ─────────────────────────────────────────────────────────────────────────────
        // Fixed hour-column + one *-column per day. The day columns share the width by lane count
        // (MinWidth = lanes × LaneMin keeps overlapping events readable); the scroll viewer below
        // takes what doesn't fit.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        foreach (var (_, lanes) in perDay)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(lanes, GridUnitType.Star), MinWidth = lanes * LaneMinPx });

        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header (one dated name per column)
        // The body is one row tall enough for all opening hours: hours 8–18 give 10 × 72 = 720 px.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((h1 - h0) * HourPx) });

        // Header: the weekday name over its date.
        for (var d = 0; d < days.Count; d++)
        {
            var day = days[d];
            bool today = day.Date == now.Date;
            var head = Ui.Text(t.DayShort(days[d]), today ? "BodyStrongTextBlockStyle" : "BodyTextBlockStyle");
            head.HorizontalAlignment = HorizontalAlignment.Center;
            head.Margin = new Thickness(0, 0, 0, 8);
            if (today) head.Foreground = Ui.Brush("AccentTextFillColorPrimaryBrush");
            Grid.SetColumn(head, d + 1);
            grid.Children.Add(head);
        }

        // Hour lines across all day columns (one row per hour) + hour labels in the ruler column.
        var body = new Grid();
        for (var h = h0; h < h1; h++)
        {
            body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HourPx) });
            var line = new Border { BorderBrush = Ui.Brush("DividerStrokeColorDefaultBrush"), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(line, h - h0);
            body.Children.Add(line);

            // Hour closest to the left edge, sat on its own line so it reads as that hour's, not the next.
            var label = Ui.Secondary(t.Time(DateTime.Today.AddHours(h)), tiny: true);
            label.VerticalAlignment = VerticalAlignment.Top;
            label.HorizontalAlignment = HorizontalAlignment.Right;
            // Labels share the body row and are offset by their margin. Each sits 8 px above its
            // hour line: the third hour's label top is 2 × 72 − 8 = 136.
            label.Margin = new Thickness(0, (h - h0) * HourPx - 8, 10, 0);
            Grid.SetRow(label, 1);
            grid.Children.Add(label);
        }
        // Math.Max keeps the span valid when no day is shown.
        Grid.SetRow(body, 1); Grid.SetColumn(body, 1); Grid.SetColumnSpan(body, Math.Max(1, days.Count));
        grid.Children.Add(body);

        for (var d = 0; d < days.Count; d++)
        {
            var day = days[d];
            var open = day.AddHours(h0);
            var close = day.AddHours(h1);
            var (placed, lanes) = perDay[d];

            // A transparent background, rather than none, lets empty space in the column receive
            // taps.
            var col = new Grid { Background = new SolidColorBrush(Colors.Transparent), BorderBrush = Ui.Brush("DividerStrokeColorDefaultBrush"), BorderThickness = new Thickness(1, 0, 0, 0) };
            for (var l = 0; l < lanes; l++) col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Tap the column to book (free slots only, half-hour resolution).
            col.Tapped += (_, e) =>
            {
                // Only taps on the bare column book a slot; taps that bubble up from an event
                // button are ignored.
                if (!ReferenceEquals(e.OriginalSource, col)) return;
                double y = e.GetPosition(col).Y;
                // Rounded to the nearest half hour: y = 100 px is 1.39 h, rounded to 3 halves, so
                // 90 minutes after opening.
                double mins = Math.Max(0, Math.Round(y / HourPx * 2) * 30);
                New?.Invoke(day.AddHours(h0).AddMinutes(mins));
            };

            // Today's "now" line — full width, so it crosses every lane of the day.
            if (day.Date == now.Date && now >= open && now <= close)
            {
                var line = new Border
                {
                    Height = 2, Background = Ui.Brush("AccentFillColorDefaultBrush"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, (now - open).TotalHours * HourPx - 1, 0, 0),
                    IsHitTestVisible = false,
                };
                Grid.SetColumnSpan(line, lanes);
                col.Children.Add(line);
            }

            foreach (var (x, s, e, part, lane) in placed)
            {
                // The +1 here and the −2 below leave a pixel of gap against the hour lines.
                var top = (s - open).TotalHours * HourPx + 1;
                // A 15-minute event would be 16 px tall and is raised to 72.
                var height = Math.Max(EventMinPx, (e - s).TotalHours * HourPx - 2);
                // A visit's last day shows its pickup time and its first day shows its start;
                // middle days show no time.
                string at = part == Part.End && x.Ends is { } en ? $"{t.T("agenda.pickup")} {t.Time(en)}"
                          : part == Part.Start ? t.Time(x.Starts!.Value) : "";
                var inside = new StackPanel { Spacing = 0 };
                var headLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (at.Length > 0) headLine.Children.Add(Ui.Text(at, "CaptionTextBlockStyle"));
                string who = string.IsNullOrEmpty(x.Vehicle?.Plate) ? x.Client?.Name ?? "" : Rules.PlateText(x.Vehicle!.Plate!);
                var plate = Ui.Text(who, "CaptionTextBlockStyle");
                plate.FontWeight = Ui.Semibold;
                headLine.Children.Add(plate);
                inside.Children.Add(headLine);
                inside.Children.Add(Ui.Text(string.IsNullOrEmpty(x.Title) ? x.Client?.Name ?? "" : x.Title!, "CaptionTextBlockStyle", true));
                var ev = new Button
                {
                    Content = inside, Style = Ui.EventStyle(x.Status),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(2, top, 2, 0), Height = height,
                };
                ToolTipService.SetToolTip(ev, string.Join("\n", new[]
                {
                    x.Vehicle is null ? null : Rules.VehicleLine(x.Vehicle),
                    x.Client?.Name, x.Title, t.T($"agenda.status.{x.Status}")
                }.Where(v => !string.IsNullOrEmpty(v))));
                // AutomationProperties.Name reads time + plate (or client) + work to screen readers explicitly.
                AutomationProperties.SetName(ev, $"{at} {who} {x.Title}");
                ev.Click += (_, _) => Open?.Invoke(x);
                Grid.SetColumn(ev, lane);
                col.Children.Add(ev);
            }

            Grid.SetRow(col, 1);
            Grid.SetColumn(col, d + 1);
            grid.Children.Add(col);
        }

        // A week wider than the page scrolls horizontally.
        var scroll = new ScrollViewer
        {
            Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled,
            Padding = new Thickness(0, 0, 0, 12)
        };
        Content = scroll;
    }
    private sealed record Placed(Appointment Appointment, DateTime Start, DateTime End, Part Part, int Lane);

    private enum Part { Start, Middle, End }
}
