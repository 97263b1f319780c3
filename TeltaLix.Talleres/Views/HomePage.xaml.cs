/*
 * Shows a shop's current week together with the cars due in and out over the next five working
 * days, the open requests and the client cancellations. Load is the one refresh path. It runs on
 * navigation, from the retry state, from live polling in silent mode, and after any dialog or row
 * action. The loading flag and sig persist between runs, so polling skips while a load is in
 * flight and leaves unchanged data alone.
 */
using TeltaLix.Talleres.Core;
using TeltaLix.Talleres.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

/// <summary>
/// The shop's week, the cars due in and due out over the next five working days, open
/// requests and client cancellations. Below 980 px the two lists stack; from there they
/// share the width.
/// </summary>
public sealed partial class HomePage : Page
{
    /// <summary>
    /// True while Load runs; only silent runs check it, so a user-triggered load can still overlap
    /// another.
    /// </summary>
    bool loading;
    bool showLists;
    /// <summary>
    /// Signature of the data last shown, updated by LiveRefresh.Same.
    /// </summary>
    string? sig;

    public HomePage()
    {
        InitializeComponent();
        ShowHost.Content = WeekStates.Build(() => Load());
        Week.Open += a => OpenAppointment(a);
        SizeChanged += (_, e) => Arrange(e.NewSize.Width);
        LiveRefresh.Attach(this, () => Load(silent: true));
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // With "lists" the first non-silent load ends by scrolling to the bottom.
        showLists = e.Parameter is "lists";
        _ = Load();
    }

    void Arrange(double width)
    {
        // At 980 px or more, column 1 gets a star width and OutColumn moves beside the in list;
        // below that, column 1 collapses to zero and OutColumn drops to row 1.
        bool columns = width >= 980;
        Columns.ColumnDefinitions[1].Width = columns ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(OutColumn, columns ? 1 : 0);
        Grid.SetRow(OutColumn, columns ? 0 : 1);
        Columns.ColumnSpacing = columns ? 16 : 0;
    }

    async Task Load(bool silent = false)
    {
        // A poll arriving mid-load is dropped rather than queued.
        if (silent && loading) return;
        loading = true;
        var shop = AppState.Shop;
        DateTime now = AppState.Now;
        DateTime week = Rules.WeekStart(now);

        // The next five working days; the range loaded is stretched far enough to cover them.
        var (from5, to5) = Rules.NextWorkingDays(shop.OpeningHours, 5, now);
        // The range ends at the later of the week's end and the five-day span's end; if the span
        // runs past the week, to takes to5.
        DateTime to = week.AddDays(7) > to5 ? week.AddDays(7) : to5;

        if (!silent) Error.IsOpen = false;
        try
        {
            List<Appointment> items = await AppState.Data.ListAppointments(shop.Id, week, to);
            List<Appointment> cancellations = await AppState.Data.ListClientCancellations(shop.Id);
            // The list polls on its own; change nothing when what it shows has not changed,
            // or it flickers and takes the scrolling back to the top.
            if (LiveRefresh.Same(ref sig, [items, cancellations, now.Date]) && silent) return;
            var meetings = items.Where(a => a.Status != "requested").ToList();
            var requests = items.Where(a => a.Status == "requested").ToList();

            // Half-open span [from5, to5); appointments with no time are left out.
            bool InSpan(DateTime? at) => at is { } a && a >= from5 && a < to5;
            var coming = meetings.Where(a => a.Status == "scheduled" && InSpan(a.Starts)).OrderBy(a => a.Starts).ToList();
            // Cars already in the shop still count as going out, ordered by their end time.
            var going = meetings.Where(a => a.Status is "scheduled" or "in_shop" && InSpan(a.Ends)).OrderBy(a => a.Ends).ToList();

            // Client cancellations stay listed until the shop marks them as seen.
            Cancelled.ItemsSource = cancellations.Select(a => new ApptRow(a)).ToList();
            CancelledSection.Visibility = cancellations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            Requests.ItemsSource = requests.Select(a => new ApptRow(a)).ToList();
            RequestsSection.Visibility = requests.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Items loaded past the week only for the five-day span are kept off the week view.
            Week.Show(week, meetings.Where(a => a.Starts < week.AddDays(7) && WeekStates.Shown(a)).ToList(), shop, now, true);
            Coming.ItemsSource = coming.Select(a => new ApptRow(a, a.Starts)).ToList();
            // Out makes OnStep mark the row done instead of opening intake.
            Going.ItemsSource = going.Select(a => new ApptRow(a, a.Ends) { Out = true }).ToList();
            NoneIn.Visibility = coming.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoneOut.Visibility = going.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Log.Write("home: " + ex.Message);
            // A background refresh that fails leaves the page on screen as it is.
            if (silent) return;
            Error.Message = AppState.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
        }
        finally { loading = false; Spinner.IsActive = false; Spinner.Visibility = Visibility.Collapsed; }
        // Runs after the finally, even when loading failed. The flag is cleared so it happens
        // once. The delay and UpdateLayout let ScrollableHeight include the new rows.
        if (showLists && !silent)
        {
            showLists = false;
            await Task.Delay(400);
            Scroller.UpdateLayout();
            Scroller.ChangeView(null, Scroller.ScrollableHeight, null, disableAnimation: true);
        }
    }

    async Task OpenAppointment(Appointment a)
    {
        var result = await AppointmentDialogs.Detail(a);
        switch (result)
        {
            case DetailResult.Changed:
                await Load();
                break;
            case DetailResult.Edit:
                // Editing needs a start time; the end may stay null.
                if (a.Starts is { } at && await AppointmentDialogs.Edit(new AppointmentDraft(a, at, a.Ends, null, null)))
                    await Load();
                break;
            case DetailResult.OpenClient:
                if (a.ClientId is not null) Frame.Navigate(typeof(ClientDetailPage), a.ClientId);
                break;
        }
    }

    static ApptRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as ApptRow;
    void OnOpenMove(object sender, ItemClickEventArgs e) => OpenAppointment(((ApptRow)e.ClickedItem).Appointment);
    async void OnOpenRequest(object sender, ItemClickEventArgs e) => await Assign(((ApptRow)e.ClickedItem).Appointment);
    async void OnAssign(object sender, RoutedEventArgs e) { if (RowOf(sender) is { } r) await Assign(r.Appointment); }

    /// <summary>Offers the opening slot from the day the client asked for, never earlier than now.</summary>
    async Task Assign(Appointment a)
    {
        DateTime wanted = a.RequestedDate?.ToDateTime(TimeOnly.MinValue) ?? AppState.Now;
        var (starts, ends) = Rules.OpeningSlot(AppState.Shop.OpeningHours, wanted > AppState.Now ? wanted : AppState.Now);
        if (await AppointmentDialogs.Edit(new AppointmentDraft(a, starts, ends, null, null))) await Load();
    }

    void OnCall(object sender, RoutedEventArgs e)
    {
        // Only a non-empty phone number opens a call.
        if (RowOf(sender)?.Appointment.Client?.Phone is { Length: > 0 } tel) AppState.Open("tel:" + tel);
    }

    async void OnSeen(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } r) return;
        // The reload runs only if the acknowledgement succeeds.
        try { await AppState.Data.AckCancellation(r.Appointment.Id); await Load(); }
        catch (Exception ex) { Error.Message = AppState.T(ErrorKeys.Of(ex)); Error.IsOpen = true; }
    }

    async void OnStep(object sender, RoutedEventArgs e)
    {
        if (RowOf(sender) is not { } r) return;
        // Incoming rows open intake and then reload, whatever the window's outcome; outgoing rows
        // are set to "done".
        if (!r.Out) { await IntakeWindow.Show(r.Appointment); await Load(); return; }
        try { await AppState.Data.SetAppointmentStatus(r.Appointment.Id, "done"); await Load(); }
        catch (Exception ex) { Error.Message = AppState.T(ErrorKeys.Of(ex)); Error.IsOpen = true; }
    }

    void OnOpenAgenda(object sender, RoutedEventArgs e) => ShellPage.Current?.Go(typeof(AgendaPage));
}
