/*
 * Loads the shop's visit history, groups it by vehicle and shows it as a filterable list beside a
 * detail pane. Load fills items; Show filters them by the search text, binds the rows and restores
 * the chosen row by its Key. Choosing a row runs ShowVehicle, which fetches the logs and photos
 * and builds one card per visit through Visit and Stage. With nothing chosen, ShowPick draws
 * summary tiles instead. ShowPick and ShowVehicle share the generation counter, so a slow fetch
 * for an earlier choice cannot paint over what came after it.
 */
using CommunityToolkit.WinUI.Controls;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

// The shop's vehicles and their visits. One searchable list on the left; on the right
// a summary, or the visits of the chosen vehicle with the stages of each.
// The list is grouped by car, not by client: a person with two cars has two rows here.
public sealed partial class HistoryPage : Page
{
    /// <summary>
    /// all grouped vehicles from the last load, unfiltered; the search only narrows what Show
    /// binds, while the count and the summary use the full set
    /// </summary>
    private List<HistoryVehicle> items = new();
    private string? selected;   // HistoryVehicle.Key of the chosen row
    private int generation;     // drops a ShowVehicle() for a vehicle they already left
    /// <summary>
    /// set for the length of a Load; only quiet refreshes back off when it is set, a visible load
    /// still runs
    /// </summary>
    private bool loading;
    private string? sig;        // last list shown – a quiet refresh repaints only if it moved
    /// <summary>
    /// set by the "first" navigation parameter and used once by Show to preselect a row
    /// </summary>
    private bool openFirst;

    public HistoryPage()
    {
        InitializeComponent();
        // live refreshes reload quietly: no spinner, no error bar, and no repaint when the data
        // has not moved
        LiveRefresh.Attach(this, () => Load(true));
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        openFirst = e.Parameter is string arg && arg == "first";
        _ = Load();
    }

    private async Task Load(bool silent = false)
    {
        // a quiet refresh that arrives while a load is running is dropped, not queued
        if (silent && loading) return;
        loading = true;
        if (!silent)
        {
            Error.IsOpen = false;
            Spinner.Visibility = Visibility.Visible;
        }
        try
        {
            var visits = await AppState.Data.ListHistory(AppState.Shop.Id);
            // Same updates sig in place on visible loads too, so the next quiet refresh compares
            // against what is on screen now
            var same = LiveRefresh.Same(ref sig, visits);
            // a visible load repaints even when nothing moved
            if (silent && same) return;
            items = Rules.GroupVisits(visits);
            Show();
        }
        catch (Exception ex)
        {
            Log.Write("history: " + ex.Message);
            // quiet failures are only logged; the error bar is kept for loads the user started
            if (!silent)
            {
                Error.Message = AppState.T(ErrorKeys.Of(ex));
                Error.IsOpen = true;
            }
        }
        finally
        {
            // runs on every exit, the early return above included, which is what lets the next
            // refresh through
            loading = false;
            Spinner.Visibility = Visibility.Collapsed;
        }
    }

    private void Show()
    {
        var shown = items.Where(g => Rules.HistoryMatches(g, Search.Text)).ToList();
        var rows = shown.Select(g => new HistoryRow(g)).ToList();
        // binding a new list replaces the rows, so the selection is put back below from selected
        Vehicles.ItemsSource = rows;

        // visibility follows the unfiltered count: with no vehicles only Empty shows, while a
        // search that hides them all shows NoMatch and keeps the search box
        var any = items.Count > 0;
        Search.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        ListCard.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        DetailScroller.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        Empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        NoMatch.Visibility = any && shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Count.Text = any ? AppState.T("history.count", ("n", items.Count)) : "";

        if (openFirst && selected == null)
        {
            // preference: the first shown row with a visit whose title starts with this prefix,
            // else the first with more than one visit, else the first row; with no rows, selected
            // stays null
            selected = (rows.FirstOrDefault(r =>
                             r.History.Visits.Any(v => v.Title.StartsWith("Chapa y pintura, lateral", StringComparison.Ordinal)))
                         ?? rows.FirstOrDefault(r => r.History.Visits.Count > 1)
                         ?? rows.FirstOrDefault())?.History.Key;
            // cleared even when nothing was found, so a later search never jumps to a vehicle
            openFirst = false;
        }

        // looks only among the shown rows, so a chosen vehicle hidden by the search is kept in
        // selected and comes back when the search clears; it is forgotten only once it is gone
        // from the data
        var pick = rows.FirstOrDefault(r => r.History.Key == selected);
        if (pick != null)
            Vehicles.SelectedItem = pick;
        else if (selected != null && items.All(g => g.Key != selected))
            selected = null;

        // when a row is picked, the visits are left to the selection handler
        if (pick == null) ShowPick(any);
    }

    // invalidate any open ShowVehicle() while the summary is up – every path out
    // of Show() selects a vehicle or calls ShowPick
    private void ShowPick(bool has)
    {
        generation++;   // anything awaited before this may not paint over the pick
        Detail.Children.Clear();
        // the counter is bumped before this return, so a reload that empties the list also drops a
        // pending ShowVehicle
        if (!has) return;

        var S = AppState.S;
        // one entry per visit, paired with its vehicle group for the tag and the tap target
        var visits = items.SelectMany(g => g.Visits.Select(v => (g, v))).ToList();
        var monthStart = new DateTime(AppState.Now.Year, AppState.Now.Month, 1);
        // despite the name, this holds every finished visit of any month, newest first, each dated
        // by its end or else its start; only the tile count below applies the month, and one with
        // neither date is left out of that count
        var month = visits
            .Where(x => x.v.Status == "done")
            .OrderByDescending(x => x.v.Ends ?? x.v.Starts)
            .ToList();

        (string Key, int N)[] stats =
        {
            ("history.sum.vehicles", items.Count),
            ("history.sum.visits", visits.Count),
            ("history.sum.inShop", visits.Count(x => x.v.Status == "in_shop")),
            ("history.sum.month", month.Count(x => (x.v.Ends ?? x.v.Starts) is { } d && d >= monthStart)),
        };
        // one star column per tile, so the four stats share the row evenly
        var row = new Grid { ColumnSpacing = 12 };
        for (int i = 0; i < stats.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var tile = new Border { Style = Ui.Style("CardStyle"), Padding = new Thickness(16, 12, 16, 12) };
            var col = new StackPanel { Spacing = 2 };
            col.Children.Add(new TextBlock { Text = stats[i].N.ToString(S.Culture), FontSize = 26, FontWeight = FontWeights.SemiBold });
            col.Children.Add(Ui.Secondary(S.T(stats[i].Key), secondary: true, medium: true));
            tile.Child = col;
            Grid.SetColumn(tile, i);
            row.Children.Add(tile);
        }
        Detail.Children.Add(row);

        if (month.Count > 0)
        {
            var h = Ui.Text(S.T("history.recent"), "SectionTitleStyle", secondary: true);
            h.Margin = new Thickness(1, 20, 0, 8);
            Detail.Children.Add(h);
            // the recent list is at most six finished visits, from any month
            foreach (var (g, v) in month.Take(6))
            {
                var line = new Grid { ColumnSpacing = 16 };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(VehicleTag.Build(g.Vehicle, g.Client?.Name));
                // joins the title and the day-month with a comma, skipping empty parts: a visit
                // with an empty title shows just the date, and one with neither shows nothing
                var sub = Ui.Secondary(string.Join(", ",
                    new[] { v.Title, (v.Ends ?? v.Starts) is { } d ? S.DayMonth(d) : null }
                        .Where(x => !string.IsNullOrEmpty(x))), secondary: false);
                sub.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(sub, 1);
                line.Children.Add(sub);

                // a tap selects the vehicle's row in the list, which opens its visits
                var b = new Button
                {
                    Content = line,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                // the key is copied per line; on a tap the row is looked up in whatever list is
                // bound then, so a vehicle hidden by the current search does nothing
                var key = g.Key;
                b.Click += (_, _) =>
                {
                    if ((Vehicles.ItemsSource as IEnumerable<HistoryRow>)
                            ?.FirstOrDefault(r => r.History.Key == key) is { } row) Vehicles.SelectedItem = row;
                };
                Detail.Children.Add(b);
            }
        }

        var pick = Ui.Secondary(S.T("history.pick"), false, secondary: true);
        pick.Margin = new Thickness(1, 16, 0, 0);
        Detail.Children.Add(pick);
    }

    private void OnSearch(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => Show();

    private void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        // a null selection leaves the pane as Show painted it
        if (Vehicles.SelectedItem is not HistoryRow row) return;
        selected = row.History.Key;
        _ = ShowVehicle(row.History);
    }

    private async Task ShowVehicle(HistoryVehicle g)
    {
        // takes a ticket; any later ShowVehicle or ShowPick bumps the counter and makes this call
        // stale
        var mine = ++generation;
        // cleared before the await, so the pane stays blank while the stages load
        Detail.Children.Clear();

        WorkData data;
        try
        {
            // one fetch for all of the vehicle's visits; logs are split per visit below, while the
            // photo list goes on whole and is matched by log id
            data = await AppState.Data.ListWorkOf(g.Visits.Select(a => a.Id).ToList());
        }
        catch (Exception ex)
        {
            Log.Write("history stages: " + ex.Message);
            Error.Message = AppState.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
            return;
        }
        if (mine != generation) return;   // something else was shown while it was loading

        // cards keep the order of g.Visits; each visit's logs go oldest first, so the numbering in
        // Visit counts upward
        foreach (var appt in g.Visits)
            Detail.Children.Add(Visit(appt,
                data.Logs.Where(l => l.AppointmentId == appt.Id).OrderBy(l => l.CreatedAt).ToList(),
                data.Photos));
    }

    /// <summary>
    /// builds one visit card: the dates and a button to its log, the title, then one Stage line per
    /// log
    /// </summary>
    private Border Visit(Appointment a, List<WorkLog> logs, List<WorkPhoto> photos)
    {
        var S = AppState.S;
        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(18, 16, 18, 14) };

        // the dates first, then the button that opens the visit's log
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var heading = new StackPanel { Spacing = 2 };
        if (a.Starts is { } d1)
            heading.Children.Add(Ui.Text(S.T("history.in", ("date", InSentence(S.When(d1)))), "BodyTextBlockStyle", secondary: true));
        // in_shop wins over an end date, so a car still in the shop shows that line even when Ends
        // is set
        if (a.Status == "in_shop")
            heading.Children.Add(Ui.Text(S.T("history.stillIn"), "BodyStrongTextBlockStyle", secondary: true));
        else if (a.Ends is { } d2)
            heading.Children.Add(Ui.Secondary(S.T("history.out", ("date", InSentence(S.When(d2))))));
        row.Children.Add(heading);

        var open = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Ui.Icon("\uE8A5", 14),
                    new TextBlock { Text = S.T("history.openLog") },
                },
            },
            VerticalAlignment = VerticalAlignment.Top,
        };
        // opens the work log for this appointment, with the second target value left null
        open.Click += (_, _) => Frame.Navigate(typeof(WorkLogPage),
            new WorkLogTarget(a.Id, null));
        Grid.SetColumn(open, 1);
        row.Children.Add(open);
        panel.Children.Add(row);

        if (a.Title.Length > 0)
            panel.Children.Add(Ui.Text(a.Title, "BodyStrongTextBlockStyle", secondary: true));

        if (logs.Count == 0)
            panel.Children.Add(Ui.Secondary(S.T("history.noStages")));

        // n counts progress logs only and is raised before naming; final logs take their own title
        // and named logs keep their name. For progress, named progress, another unnamed kind,
        // progress this gives log 1, the name, log 2, log 3
        int n = 0;
        foreach (var log in logs)
        {
            if (log.Kind == "progress") n++;
            var name = log.Kind == "final"
                ? S.T("work.finalTitle")
                : !string.IsNullOrWhiteSpace(log.Name) ? log.Name! : S.T("work.logTitle", ("n", n));
            // only the photos whose LogId is this log's id
            panel.Children.Add(Stage(log, name, photos.Where(p => p.LogId == log.Id)));
        }
        return Ui.Card(panel, padding: new Thickness(0));
    }

    /// <summary>
    /// one line under a top divider: title, the area pill if there is one, the time, and the photo
    /// count at the right
    /// </summary>
    private static Grid Stage(WorkLog log, string title, IEnumerable<WorkPhoto> photos)
    {
        var S = AppState.S;
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(0, 8, 0, 0),
            BorderBrush = Ui.Brush("DividerStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        left.Children.Add(Ui.Text(title, "BodyStrongTextBlockStyle", secondary: false));
        if (log.Area is { } area) left.Children.Add(AreaPill(area));
        // CreatedAt is shown in local time
        var when = Ui.Secondary(S.When(log.CreatedAt.LocalDateTime), secondary: false);
        when.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(when);
        grid.Children.Add(left);
        var count = Ui.Secondary(WorkText.CountLine(photos), secondary: false);
        count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(count, 1);
        grid.Children.Add(count);
        return grid;
    }

    public static Border AreaPill(string area)
    {
        // the text is looked up under work.area. followed by the area value as given
        var t = Ui.Text(AppState.T($"work.area.{area}"), "CaptionTextBlockStyle", secondary: false);
        return new Border
        {
            Child = t,
            Padding = new Thickness(10, 2, 10, 3),
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Ui.Brush("ControlFillColorSecondaryBrush"),
        };
    }

    // the date runs on inside a sentence, so its first letter goes lower case
    private static string InSentence(string when) =>
        when.Length == 0 ? when
            : char.ToLower(when[0], AppState.S.Culture) + when[1..];
}
