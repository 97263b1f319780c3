using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

/// <summary>SelectorBar views: Calendar / Gantt / In shop.</summary>
public sealed partial class AgendaPage : Page
{
    private bool jumping;   // programmatic change of the day pickers
    /// <summary>
    /// A pending deep-link action, "book" or "appointment", run once after the next non-silent
    /// load.
    /// </summary>
    private string? opening;
    /// <summary>
    /// True while a Load runs; silent refreshes return early while it is set.
    /// </summary>
    private bool loading;
    /// <summary>
    /// The last data signature kept by LiveRefresh.Same, used to skip repaints when nothing
    /// changed.
    /// </summary>
    private string? sig;

    public AgendaPage()
    {
        InitializeComponent();
        Ui.Localized(Jump);   // the embedded picker has no labels of its own
        ShowHost.Content = WeekStates.Build(ShowItems);
        Calendar.Open += a => OpenAppointment(a);
        Calendar.New += at => Book(at);
        Gantt.Open += a => OpenAppointment(a);
        // The week just reloads: list diff below keeps the live swimlane still.
        LiveRefresh.Attach(this, () => Load(silent: true));
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Only these two parameters choose the view; any other keeps the saved preference.
        if (e.Parameter is "gantt") AppState.Prefs.AgendaView = "gantt";
        else if (e.Parameter is "agenda") AppState.Prefs.AgendaView = "calendar";
        opening = e.Parameter is "book" or "appointment" ? (string)e.Parameter : null;
        ViewBar.SelectedItem = AppState.Prefs.AgendaView == "gantt" ? GanttItem : CalendarItem;
        _ = Load();
    }

    private void OnViewChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        if (sender.SelectedItem == InShopItem)
        {
            // In shop is not a view of this page, so the selection goes back to the current view
            // before navigating.
            sender.SelectedItem = AppState.Prefs.AgendaView == "gantt" ? GanttItem : CalendarItem;
            Frame.Navigate(typeof(InShopPage));
            return;
        }
        bool gantt = sender.SelectedItem == GanttItem;
        if (AppState.Prefs.AgendaView != (gantt ? "gantt" : "calendar"))
        {
            AppState.Prefs.AgendaView = gantt ? "gantt" : "calendar";
            AppState.Prefs.Save();
        }
        Calendar.Visibility = gantt ? Visibility.Collapsed : Visibility.Visible;
        Gantt.Visibility = gantt ? Visibility.Visible : Visibility.Collapsed;
    }

    // Both views paint the same list of the 7 displayed days.
    private void ShowItems()
    {
        // Requests are left out here because they are listed separately in the Requests section.
        var shown = items.Where(a => a.Status != "requested" && WeekStates.Shown(a)).ToList();
        Calendar.Show(week, shown, AppState.Shop, AppState.Now);
        Gantt.Show(week, shown, AppState.Shop, AppState.Now);
    }

    /// <summary>
    /// Always a week start, because every change goes through Rules.WeekStart or a 7-day step.
    /// </summary>
    private DateTime week = Rules.WeekStart(AppState.Now);
    private List<Appointment> items = new();

    private async Task Load(bool silent = false)
    {
        // A live refresh joins an in-flight tick or redraw; actions, ranges,
        // deep links and first paints always do their own work.
        if (silent && loading) return;
        loading = true;
        // shown records the week this load asked for, so a late result can be recognised.
        var s = AppState.S; var shown = week;
        if (!silent)
        {
            Range.Text = s.T("agenda.range", ("from", s.DayMonth(week)), ("to", s.DayMonth(week.AddDays(6))));
            jumping = true;
            Jump.Date = week;
            jumping = false;
            Error.IsOpen = false;
            Spinner.Visibility = Visibility.Visible;
        }
        try
        {
            var fresh = await AppState.Data.ListAppointments(AppState.Shop.Id, week, week.AddDays(7));
            // A result for a week no longer shown is dropped; finally still clears loading and the
            // spinner.
            if (shown != week) return;   // they paged meanwhile
            // The swimlane's now marker advances daily even from the
            // launch sync cache, so the day joins the signature.
            bool same = LiveRefresh.Same(ref sig, shown, fresh, AppState.Now.Date);
            // Unchanged data on a silent refresh leaves the views untouched.
            if (silent && same) return;
            items = fresh;
            var reqs = items.Where(a => a.Status == "requested").ToList();
            Requests.ItemsSource = reqs.Select(a => new ApptRow(a)).ToList();
            RequestsSection.Visibility = reqs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowItems();
        }
        catch (Exception ex)
        {
            Log.Write("agenda: " + ex.Message);
            if (silent) return;   // quiet failure: keep what is on screen
            Error.Message = AppState.T(ErrorKeys.Of(ex)); Error.IsOpen = true;
        }
        finally { loading = false; Spinner.Visibility = Visibility.Collapsed; }
        // Reactions after a load: deep links, new, deep open — never on a
        // silent refresh, which must not open dialogs behind the user.
        if (silent) return;
        // Cleared before it is acted on, so a deep link fires only once.
        var open = opening; opening = null;
        if (open == "book")
            await Book(week.AddDays(2).AddHours(15));   // Wed 15:00, a spot most rows expose
        else if (open == "appointment")
        {
            // Opens the first appointment that is in the shop, if there is one.
            var a = items.FirstOrDefault(a => a.Status == "in_shop");
            if (a != null) await OpenAppointment(a);
        }
    }

    private async Task Book(DateTime at)
    {
        if (await AppointmentDialogs.Edit(new AppointmentDraft(null, at, at.AddHours(1))))
            await Load();
    }

    private async Task OpenAppointment(Appointment a)
    {
        // Card/press: detail with phone/walk-in/approve/decline. The pen
        // (or a pointer right-click) is the fast edit shortcut.
        switch (await AppointmentDialogs.Detail(a))
        {
            case DetailResult.Changed: await Load(); break;
            case DetailResult.Edit:
                // An appointment with no start can't be edited from here.
                if (a.Starts is DateTime st && await AppointmentDialogs.Edit(new AppointmentDraft(a, st, a.Ends)))
                    await Load();
                break;
            case DetailResult.OpenClient:
                if (a.ClientId != null) Frame.Navigate(typeof(ClientDetailPage), a.ClientId);
                break;
        }
    }

    // Catch-all for a sweep requested with no slot: open it at the next
    // open day and let the mechanic place it on the week.
    private async Task Assign(Appointment a)
    {
        // Starts from the requested day at midnight, or from now when there is none, and never
        // from before now.
        var wanted = a.RequestedDate is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : AppState.Now;
        var from = wanted > AppState.Now ? wanted : AppState.Now;
        var (start, end) = Rules.OpeningSlot(AppState.Shop.OpeningHours, from);
        if (await AppointmentDialogs.Edit(new AppointmentDraft(a, start, end)))
            await Load();
    }

    private async void OnAssign(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ApptRow r) await Assign(r.Appointment);
    }

    private async void OnOpenRequest(object sender, ItemClickEventArgs e)
        => await Assign(((ApptRow)e.ClickedItem).Appointment);

    private async void OnNew(object sender, RoutedEventArgs e)
    {
        var (start, end) = Rules.OpeningSlot(AppState.Shop.OpeningHours, AppState.Now);
        if (await AppointmentDialogs.Edit(new AppointmentDraft(null, start, end)))
            await Load();
    }

    private void OnPrev(object sender, RoutedEventArgs e) { week = week.AddDays(-7); _ = Load(); }
    private void OnNext(object sender, RoutedEventArgs e) { week = week.AddDays(7); _ = Load(); }
    private void OnToday(object sender, RoutedEventArgs e) { week = Rules.WeekStart(AppState.Now); _ = Load(); }

    // Picked day → the week containing it. Ignore our own programmatic updates.
    private void OnJump(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        if (jumping || args.NewDate is not DateTimeOffset d) return;
        var monday = Rules.WeekStart(d.Date);
        // Picking another day of the week already shown doesn't reload.
        if (monday == week) return;
        week = monday;
        _ = Load();
    }
}
