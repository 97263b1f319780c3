using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

/// <summary>The registry of cars <b>in this shop</b> — the desk workflow.</summary>
/// <remarks>
/// Only this shop's own cars. A card opens its work sheet.
/// </remarks>
public sealed partial class InShopPage : Page
{
    /// <summary>
    /// This is the last list fetched, unfiltered. The search filters it in Show without fetching
    /// again.
    /// </summary>
    List<Appointment> items = new();

    /// <summary>Each car's colour, loaded together with the list.</summary>
    Dictionary<string, string> colours = new();

    bool loading;
    /// <summary>
    /// This is the comparison key of the last list fetched, kept by LiveRefresh.Same.
    /// </summary>
    string sig;

    public InShopPage()
    {
        InitializeComponent();

        // Live refresh: a silent reload while the page is shown, so the list
        // stays current without the operator doing a thing.
        LiveRefresh.Attach(this, () => Load(silent: true));
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) => _ = Load();

    /// <summary>
    /// Loads this shop's cars. A silent pass leaves the view as it is when
    /// the list hasn't changed: Show() resets the search results and replaces
    /// Cards.ItemsSource with a new list, which is only worth it on a change.
    /// </summary>
    async Task Load(bool silent = false)
    {
        if (silent && loading) return;
        loading = true;
        // Only a full load clears the error and shows the spinner. A silent pass changes nothing
        // on screen unless the list moved.
        if (!silent) { Error.IsOpen = false; Spinner.Visibility = Visibility.Visible; }
        try
        {
            var rows = await AppState.Data.ListInShop(AppState.Shop.Id);
            // Same runs on full loads too, so the key always matches the latest fetch.
            var same = LiveRefresh.Same(ref sig, rows);
            if (silent && same) return;
            // Colours are fetched only when the list is about to be shown. An unchanged silent
            // pass therefore costs a single call.
            colours = await AppState.Data.VehicleColours(AppState.Shop.Id);
            // Both items and colours are replaced before Show, so every row reads colours loaded
            // with its own list.
            items = rows;
            Show();
        }
        catch (System.Exception ex)
        {
            Log.Write($"in shop: {ex.Message}");
            if (silent) return; // the next pass retries; don't shout on its account
            Error.Message = AppState.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
        }
        finally { loading = false; Spinner.Visibility = Visibility.Collapsed; }
    }

    void Show()
    {
        var list = items.Where(a => Rules.InShopMatches(a, Search.Text)).ToList();
        Cards.ItemsSource = list.Select(a => new InShopRow(a, colours)).ToList();
        // The count covers all cars, not only the matches.
        var any = items.Count > 0;
        // With no cars there is nothing to search, so the box is hidden. Empty means no cars at
        // all, while NoMatch means cars the search hides.
        Search.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        Empty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        NoMatch.Visibility = any && list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Count.Text = any ? AppState.T("inShop.count", ("n", items.Count)) : "";
    }

    void OnSearch(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => Show();

    /// <summary>
    /// The row a command acts upon — from the button it's wired to. One
    /// handler per <i>action</i> instead of per card.
    /// </summary>
    static InShopRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as InShopRow;

    void OnOpen(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is InShopRow row) Frame.Navigate(typeof(WorkLogPage), new WorkLogTarget(row.Appointment.Id));
    }

    /// <summary>Edit the order: the same dialog the agenda uses, in place.</summary>
    void OnMore(object sender, RoutedEventArgs e)
    {
        // The flyout hangs from the pressed button. A sender without a row does nothing.
        if (sender is not FrameworkElement anchor || RowOf(sender) is not { } row) return;
        var a = row.Appointment;
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        var edit = new MenuFlyoutItem
        {
            Text = AppState.T("inShop.editOrder"),
            Icon = new FontIcon { Glyph = "\uE70F" },
        };
        edit.Click += async (_, _) =>
        {
            // An order without a start time is not edited from here.
            if (a.Starts is { } start && await AppointmentDialogs.Edit(new AppointmentDraft(a, start, a.Ends))) await Load();
        };
        menu.Items.Add(edit);
        menu.ShowAt(anchor);
    }

    /// <summary>
    /// The work documents of <em>this</em> car: the inspection while it has
    /// no stage yet, a new log, the final report, or its history.
    /// </summary>
    void OnDocument(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement anchor || RowOf(sender) is not { } row) return;
        var a = row.Appointment;
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };

        // A car with no stage yet starts with the inspection as its first document.
        if (a.StageCount == 0) Item("work.inspection", "\uE721", () => Start(a, "progress", AppState.T("work.inspection")));
        // A new log and the final report are offered at any stage. The inspection above is a
        // "progress" log named after it.
        Item("work.newLog", "\uE722", () => Start(a, "progress"));
        Item("work.finish", "\uE930", () => Start(a, "final"));
        Item("work.history", "\uE81C", () => Frame.Navigate(typeof(WorkLogPage), new WorkLogTarget(a.Id)));
        menu.ShowAt(anchor);

        // Items appear in the order of these calls. Each runs its action on click.
        MenuFlyoutItem Item(string key, string glyph, System.Action act)
        {
            var item = new MenuFlyoutItem
            {
                Text = AppState.T(key),
                Icon = new FontIcon { Glyph = glyph },
            };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
            return item;
        }
    }

    /// <summary>
    /// This creates the log on the server and then opens it by its new id. On failure the page
    /// stays where it is and shows the error.
    /// </summary>
    async Task Start(Appointment a, string kind, string? name = null)
    {
        try
        {
            var id = await AppState.Data.StartWorkLog(AppState.Shop.Id, a.Id, kind, name);
            Frame.Navigate(typeof(WorkLogPage), new WorkLogTarget(a.Id, id));
        }
        catch (System.Exception ex)
        {
            Error.Message = AppState.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
        }
    }

    /// <summary>
    /// The check-in desk's hands-on: the very same intake the agenda opens,
    /// reached straight from the row. The list reloads once the window closes.
    /// </summary>
    async void OnIntake(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        // This waits for the window to close, so the reload comes only afterwards.
        await IntakeWindow.Show(row.Appointment);
        await Load();
    }

    /// <summary>
    /// Closes the order: the work is over and the customer takes the car back.
    /// </summary>
    async void OnDone(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } row) return;
        try
        {
            // The reload runs only if the status change succeeded. Otherwise the error shows and
            // the list stays as it was.
            await AppState.Data.SetAppointmentStatus(row.Appointment.Id, "done");
            await Load();
        }
        catch (System.Exception ex)
        {
            Error.Message = AppState.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
        }
    }
}
