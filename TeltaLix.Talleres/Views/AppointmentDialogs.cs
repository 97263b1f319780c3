/*
 * Builds the WinUI content dialogs for workshop appointments. Edit assembles a form from a vehicle
 * picker, a service and description, start and end date-time pickers with quick-end buttons, a
 * claim number and remarks. On Save, its Persist step checks the times and writes the appointment
 * through AppState.Data, then writes the claim number in a separate call. Detail lays out the
 * booking read-only and offers action tiles; a tile only records its action and closes the dialog,
 * and the action runs after ShowAsync returns. The returned DetailResult tells the caller whether
 * to refresh, edit or open the customer. Both methods keep their state in locals shared by
 * closures, such as picked, all, dialog, then and result.
 */
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace TeltaLix.Talleres.Views;

/// <summary>
/// Dialogs for creating, editing and viewing workshop appointments.
/// </summary>
public static class AppointmentDialogs
{
    /// <summary>
    /// Creates or edits an appointment: vehicle, service, time window, claim number and remarks.
    /// Returns true when the appointment was saved.
    /// </summary>
    public static async Task<bool> Edit(AppointmentDraft draft)
    {
        var s = AppState.S;
        var vehicleHost = new StackPanel { Spacing = 8 };
        var existing = draft.Existing;
        // A vehicle is preselected only when the draft carries both a client and a vehicle;
        // otherwise picked stays null and the search field is shown.
        var picked = draft.Client is null || draft.Vehicle is null ? null : new Pickable { Vehicle = draft.Vehicle, Client = draft.Client };
        var search = new AutoSuggestBox
        {
            PlaceholderText = s.T("agenda.searchVehicle"),
            QueryIcon = new SymbolIcon(Symbol.Find),
        };
        var none = Ui.Secondary(s.T("agenda.noVehicles"), wrap: true);
        none.Visibility = Visibility.Collapsed;
        // dialog stays null until Ui.Dialog returns, so any earlier RenderVehicle call skips the
        // Save toggle; the call made right after the dialog is created sets it.
        ContentDialog? dialog = null;
        // LoadChoices replaces the whole list; until it finishes, or if it fails, every search
        // finds nothing.
        var all = new List<Pickable>();
        // Rebuilds vehicleHost from scratch on each call, then enables Save only when there is an
        // existing appointment or a picked vehicle.
        void RenderVehicle()
        {
            vehicleHost.Children.Clear();
            if (existing is not null)
            {
                // An existing appointment keeps its vehicle, so no search or change button is
                // offered.
                vehicleHost.Children.Add(VehicleTag.Build(existing.Vehicle, existing.Client?.Name, existing.Client?.Name));
            }
            else if (picked is not null)
            {
                // A chosen vehicle is shown with a button to change it; until then the search field is shown.
                var chosen = new Grid { ColumnSpacing = 12 };
                chosen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                chosen.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                chosen.Children.Add(VehicleTag.Build(picked.Vehicle, picked.Client.Name, null));
                var change = new Button { Content = s.T("agenda.change") };
                // Clearing picked and re-rendering brings the search field back and disables Save
                // again.
                change.Click += (_, _) => { picked = null; search.Text = ""; RenderVehicle(); };
                Grid.SetColumn(change, 1);
                chosen.Children.Add(change);
                vehicleHost.Children.Add(chosen);
            }
            else
            {
                vehicleHost.Children.Add(search);
                vehicleHost.Children.Add(none);
            }
            if (dialog is not null)
            {
                dialog.IsPrimaryButtonEnabled = existing is not null || picked is not null;
            }
        }

        search.TextChanged += (box, args) =>
        {
            // Only typing refilters, so text set by the code, such as the reset in the change
            // button, does not reopen the suggestion list.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            {
                return;
            }
            var q = Rules.Fold(box.Text);
            // The folded query is matched as a substring of the folded client name, plate, brand
            // and model, and at most 8 hits are kept; an empty query lists the first 8 vehicles.
            var hits = all.Where(p => q.Length == 0 || Rules.Fold($"{p.Client.Name} {p.Vehicle.Plate} {p.Vehicle.Brand} {p.Vehicle.Model}").Contains(q)).Take(8).ToList();
            box.ItemsSource = hits;
            // The no-vehicles note appears only for a non-empty query with no hits.
            none.Visibility = hits.Count == 0 && q.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        search.SuggestionChosen += (_, args) =>
        {
            // Suggestions are Pickable items, so the cast gives the chosen vehicle with its
            // client.
            picked = args.SelectedItem as Pickable;
            RenderVehicle();
        };

        // The services come from the shop's settings; an older title that starts with one of them preselects it.
        var shop = AppState.Shop;
        var services = shop.Services ?? [];
        // Uses the stored service when there is one; otherwise it picks the first service whose
        // label equals the title or starts the title followed by a comma and a space. For example,
        // a title of "Oil change, filters" preselects the service whose label is "Oil change". A
        // new appointment has no title, so nothing is preselected.
        var current = existing?.Service ?? services.FirstOrDefault(x => existing?.Title is { Length: > 0 } t && (t == Svc(x) || t.StartsWith(Svc(x) + ", ", StringComparison.Ordinal)));
        // Maps a null or empty key to "" and any other key to its translated service label.
        string? Svc(string? key) => string.IsNullOrEmpty(key) ? "" : s.T("workshop.service." + key);
        var items = new List<string> { s.T("workshop.field.choose") };
        items.AddRange(services.Select(x => Svc(x)!));
        // Index 0 is the choose entry, so the service at position i sits at index i + 1; a stored
        // service missing from the list gives IndexOf -1 and so index 0.
        var service = new ComboBox { Header = s.T("agenda.what"), ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Stretch, SelectedIndex = current == null ? 0 : services.IndexOf(current) + 1 };
        // Rules.WorkDescription derives the description from the stored title and the current
        // service label; Persist recombines the two with Rules.WorkTitle.
        var description = new TextBox { Header = s.T("intake.description"), PlaceholderText = s.T("agenda.whatPlaceholder"), MaxLength = 160, Text = Rules.WorkDescription(existing?.Title ?? "", Svc(current)) };
        var servicesRow = new Grid { ColumnSpacing = 12 };
        servicesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        servicesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        servicesRow.Children.Add(service);
        Grid.SetColumn(description, 1);
        servicesRow.Children.Add(description);

        // Times are picked in steps of a quarter of an hour.
        var (open, close) = Rules.DayHours(shop.OpeningHours);
        var fromDay = Ui.Localized(new CalendarDatePicker { Header = s.T("agenda.from"), Date = new DateTimeOffset(draft.Starts.Date), HorizontalAlignment = HorizontalAlignment.Stretch });
        var fromTime = new TimePicker { MinuteIncrement = 15, ClockIdentifier = "24HourClock", SelectedTime = draft.Starts.TimeOfDay, VerticalAlignment = VerticalAlignment.Bottom };
        var untilDay = Ui.Localized(new CalendarDatePicker { Header = s.T("agenda.until"), Date = new DateTimeOffset((draft.Ends ?? draft.Starts).Date), HorizontalAlignment = HorizontalAlignment.Stretch });
        // A draft without an end leaves the end time empty, so no end is saved unless one is
        // chosen.
        var untilTime = new TimePicker { MinuteIncrement = 15, ClockIdentifier = "24HourClock", SelectedTime = draft.Ends?.TimeOfDay, VerticalAlignment = VerticalAlignment.Bottom };

        // An end day that is missing or earlier than the new start day follows the start day.
        fromDay.DateChanged += (_, _) =>
        {
            // For example, moving the start to the 12th while the end day is the 10th sets the end
            // day to the 12th; a later end day is left alone.
            if (fromDay.Date is { } from && (untilDay.Date is not { } until || until < from))
            {
                untilDay.Date = from;
            }
        };
        // Gives null unless both a day and a time are chosen.
        DateTime? From() => fromDay.Date is { } d && fromTime.SelectedTime is { } t ? d.Date + t : null;
        void SetUntil(DateTime? e)
        {
            // Quick ends are only set from a known start, so a null end leaves the pickers as they
            // are.
            if (e is null)
            {
                return;
            }
            untilDay.Date = new DateTimeOffset(e.Value.Date);
            untilTime.SelectedTime = e.Value.TimeOfDay;
        }

        // Quick ends counted from the chosen start; each one stays editable afterwards.
        var quick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        void QuickTime(string label, Func<DateTime, DateTime> end)
        {
            var btn = new Button { Content = label, MinWidth = 56 };
            btn.Click += (_, _) =>
            {
                // A button does nothing until both the start day and the start time are set.
                if (From() is { } st)
                {
                    SetUntil(end(st));
                }
            };
            quick.Children.Add(btn);
        }
        // Ends at the closing hour of the start's day, for example 18:00 when close is 18; a start
        // at or after closing gives an end that Persist rejects.
        DateTime OpenClose(DateTime st) => st.Date.AddHours(close);
        // Moves to the first working day after the start, then to four hours after opening, capped
        // at closing. With open 8 and close 18 the end is 12:00; with close 10 it is 10:00. With
        // no working days the loop stops after 7 steps, eight days after the start.
        DateTime NextDay(DateTime st)
        {
            var working = Rules.WorkingDays(shop.OpeningHours);
            var day = st.Date.AddDays(1);
            for (var i = 0; i < 7 && !working.Contains(Rules.IsoDay(day)); day = day.AddDays(1), i++)
            {
                // Steps to the next working day, looking at most a week ahead.
            }
            return day.AddHours(Math.Min(open + 4, close));
        }
        QuickTime("1 h", st => st.AddHours(1));
        QuickTime("2 h", st => st.AddHours(2));
        QuickTime("4 h", st => st.AddHours(4));
        QuickTime(s.T("agenda.endOfDay"), OpenClose);
        QuickTime(s.T("agenda.nextDay"), NextDay);

        // Loads the vehicles to choose from; a failure is logged and the list stays empty.
        async Task LoadChoices()
        {
            try
            {
                var clients = await AppState.Data.ListClients(shop.Id);
                // Lists the shop's clients and turns each client's vehicles into client and
                // vehicle pairs for the search.
                all = clients.SelectMany(c => c.Vehicles.Select(v => new Pickable { Vehicle = v, Client = c })).ToList();
            }
            catch (Exception e) { Log.Write("vehicles: " + e.Message); }
        }

        var claim = new TextBox { Header = s.T("agenda.claim"), Text = existing?.ClaimNumber ?? "", MaxLength = 60 };
        var notes = new TextBox { Header = s.T("intake.remarks"), Text = existing?.Notes ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72, MaxLength = 2000 };

        async Task Persist()
        {
            // Save fails before any data call when the start is incomplete or the end is not after
            // the start.
            var start = From() ?? throw new InvalidOperationException("agenda.startMissing");
            // An end day without an end time saves no end; an end equal to the start, such as 9:00
            // to 9:00 on the same day, is rejected.
            DateTime? end = untilDay.Date is { } e && untilTime.SelectedTime is { } day ? e.Date + day : null;
            if (end is { } after && after <= start)
            {
                throw new InvalidOperationException("agenda.endBeforeStart");
            }
            // Undoes the +1 offset, so index 3 gives services[2] and the choose entry gives no
            // service.
            var what = service.SelectedIndex > 0 ? services[service.SelectedIndex - 1] : null;
            // A missing existing id or picked vehicle is passed as null; the returned id is the
            // one the claim number is written to.
            var id = await AppState.Data.SaveAppointment(existing?.Id, picked?.Vehicle.Id, Rules.WorkTitle(Svc(what), description.Text), notes.Text.Trim(), start, end, what);
            // The claim number has its own call and is only written when it changed.
            if (claim.Text.Trim() != (existing?.ClaimNumber ?? ""))
            {
                await AppState.Data.SetAppointmentClaim(id, claim.Text);
            }
        }

        var error = Ui.HiddenError();
        var body = new StackPanel { Spacing = 16 };
        body.Children.Add(Ui.Strong(s.T("agenda.vehicle")));
        body.Children.Add(vehicleHost);
        body.Children.Add(servicesRow);
        body.Children.Add(Split(fromDay, fromTime));
        body.Children.Add(Split(untilDay, untilTime));
        body.Children.Add(quick);
        body.Children.Add(claim);
        body.Children.Add(notes);
        body.Children.Add(error);
        // A booking with status "requested" is titled as an assignment; any other existing booking
        // is titled as an edit.
        var title = existing is null ? s.T("agenda.new") : existing?.Status == "requested" ? s.T("agenda.assign") : s.T("agenda.edit");
        dialog = Ui.Dialog(title, body, s.T("workshop.save"), s.T("workshop.cancel"), width: 560);
        // Runs after the dialog exists so Save starts enabled or disabled to match the vehicle
        // state.
        RenderVehicle();
        if (existing is null)
        {
            // Not awaited, so the dialog opens at once and search results appear once the list has
            // loaded; only a new appointment needs the list.
            _ = LoadChoices();
        }
        Ui.OnPrimary(dialog, error, Persist);
        // True only when the dialog closed through the primary button.
        return (await dialog.ShowAsync()) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Shows an appointment in full: vehicle, customer, timing, status and remarks, with actions to print,
    /// move back, cancel or delete it, and a primary button that moves it to its next status.
    /// </summary>
    public static async Task<DetailResult>Detail(Appointment a)
    {
        var s = AppState.S;
        var body = new StackPanel { Spacing = 14 };
        var grid = new Grid { ColumnSpacing = 24, RowSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ContentDialog? dialog = null;
        Func<Task>? then = null; // An action, run once the dialog closes and the caller refreshes.
        var result = DetailResult.None;
        // Hiding the dialog makes ShowAsync return with neither button, which is when the stored
        // action runs.
        void Go(Func<Task> action)
        {
            then = action;
            dialog?.Hide();
        }
        var fields = new List<FrameworkElement> { Ui.Field(s.T("agenda.vehicle"), "",VehicleTag.Build(a.Vehicle, null, s.T("common.empty"), copy: true)) };
        if (a.Client is { } client)
        {
            var open = new HyperlinkButton { Content = client.Name, Padding = new Thickness(0), Margin = new Thickness(0, 2, 0, 0) };
            // Closes the dialog and tells the caller to open the customer.
            open.Click += (_, _) => { result = DetailResult.OpenClient; dialog?.Hide(); };
            fields.Add(Ui.Field(s.T("clients.col.client"), "", open));
        }
        if (a.Starts is { } begin)
        {
            fields.Add(Ui.Field(s.T("agenda.from"), s.When(begin)));
        }
        if (a.Ends is { } end)
        {
            fields.Add(Ui.Field(s.T("agenda.until"), s.When(end)));
        }
        fields.Add(Ui.Field(s.T("agenda.statusLabel"), s.T("agenda.status." + a.Status)));
        if (!string.IsNullOrWhiteSpace(a.Client?.Phone))
        {
            fields.Add(Ui.Field(s.T("workshop.field.phone"), Rules.FormatPhone(a.Client.Phone!)));
        }
        // Places field i at row i / 2 and column i % 2, adding a row at each even index; for
        // example, five fields fill rows 0, 0, 1, 1 and 2.
        for (var i = 0; i < fields.Count; i++)
        {
            if (i % 2 == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetRow(fields[i], i / 2);
            Grid.SetColumn(fields[i], i % 2);
            grid.Children.Add(fields[i]);
        }
        body.Children.Add(grid);
        if (!string.IsNullOrWhiteSpace(a.Notes))
        {
            body.Children.Add(Ui.Field(s.T("intake.remarks"), a.Notes));
        }
        // Tells whether the booking is linked to a vehicle in the app.
        body.Children.Add(new InfoBar
        {
            Severity = InfoBarSeverity.Informational,
            IsOpen = true,
            IsClosable = false,
            Message = a.VehicleId is { } ? s.T("agenda.inApp") : s.T("agenda.notInApp"),
        });
        var actions = new Grid { ColumnSpacing = 8 };
        // The work order can be printed for a booking that has a start.
        if (a.Starts is not null)
        {
            Tile("\uE749", s.T("intake.print"), () => Go(() => IntakeWindow.Show(a)));
        }
        if (a.Status is "in_shop" or "done")
        {
            // Offered only for bookings in the workshop or done, and puts them back to scheduled.
            Tile("\uE7A7", s.T("agenda.action.back"), () => Go(() => AppState.Data.SetAppointmentStatus(a.Id, "scheduled")));
        }
        if (a.Status != "done")
        {
            // Every booking that is not done can be cancelled.
            Tile("\uE711", s.T("agenda.action.cancel"), () => Go(() => AppState.Data.SetAppointmentStatus(a.Id, "cancelled")), danger: true);
        }
        Tile("\uE74D", s.T("agenda.action.delete"), () => Go(async () =>
        {
            // Confirmation is asked after the detail dialog has closed; declining throws
            // OperationCanceledException, which the result handling below turns into
            // DetailResult.None.
            var delete = await Ui.Confirm(s.T("agenda.action.delete"), s.T("agenda.deleteConfirm"), s.T("agenda.action.delete"));
            if (delete) await AppState.Data.DeleteAppointment(a.Id); else throw new OperationCanceledException();
        }), danger: true);
        body.Children.Add(actions);
        // Each tile adds a star column and goes into the next column, so tiles share the width
        // equally in the order they were added; danger tiles tint both icon and text with the
        // critical brush.
        void Tile(string glyph, string label, Action onClick, bool danger = false)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var icon = Ui.Icon(glyph, 14);
            var text = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis };
            if (danger)
            {
                var critical = Ui.Brush("SystemFillColorCriticalBrush");
                icon.Foreground = critical;
                text.Foreground = critical;
            }
            content.Children.Add(icon);
            content.Children.Add(text);
            var tile = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            tile.Click += (_, _) => onClick();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(tile, actions.Children.Count);
            actions.Children.Add(tile);
        }
        var error = Ui.HiddenError();
        body.Children.Add(error);
        // The primary button moves a scheduled booking into the workshop and one in the workshop to done.
        var primary = a.Status == "scheduled" ? s.T("agenda.action.in") : a.Status == "in_shop" ? s.T("agenda.action.done") : null;
        // Only used when primary is set, that is for scheduled or in_shop, so "done" here always
        // follows in_shop.
        var next = a.Status == "scheduled" ? "in_shop" : "done";
        // The secondary button opens the edit form and maps to DetailResult.Edit below.
        dialog = Ui.Dialog(string.IsNullOrWhiteSpace(a.Title) ? s.T("agenda.title") : a.Title, body, primary, s.T("native.web.close"), s.T("agenda.edit"), width: 720);
        if (primary != null)
        {
            // Other statuses get a null primary label, and no primary handler is attached to them.
            Ui.OnPrimary(dialog, error, () => AppState.Data.SetAppointmentStatus(a.Id, next));
        }
        var r = await dialog.ShowAsync();
        if (r == ContentDialogResult.Primary)
        {
            return DetailResult.Changed;
        }
        if (r == ContentDialogResult.Secondary)
        {
            return DetailResult.Edit;
        }
        // A deferred action gives Changed on success and None when cancelled; any other failure is
        // logged and its translated error is shown in a new dialog.
        if (then is not null)
        {
            try { await then(); return DetailResult.Changed; }
            catch (OperationCanceledException) { return DetailResult.None; }
            catch (Exception e)
            {
                Log.Write("appointment: " + e.Message);
                await Ui.Dialog(s.T("agenda.title"), Ui.Text(s.T(ErrorKeys.Of(e)), "BodyTextBlockStyle", wrap: true), null, s.T("native.web.close")).ShowAsync();
                return DetailResult.None;
            }
        }
        // Without a deferred action this is OpenClient after the customer link, or None for a
        // plain close.
        return result;
    }

    /// <summary>
    /// Lays out two elements side by side: the first takes the remaining width, the second its own size.
    /// </summary>
    internal static Grid Split(FrameworkElement a, FrameworkElement b)
    {
        // Used for the date and time rows, so each time picker keeps its own width beside a
        // stretching date picker.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(a);
        Grid.SetColumn(b, 1);
        row.Children.Add(b);
        return row;
    }

    /// <summary>A vehicle that could be picked, remembered with the owner it's filed under.</summary>
    private sealed class Pickable
    {
        /// <summary>
        /// The initializer always sets both properties, and the search and ToString read them
        /// without null checks.
        /// </summary>
        public ShopVehicle Vehicle { get; init; } = null!;

        public ShopClient Client { get; init; } = null!;

        /// <summary>
        /// This is the text shown for each suggestion, with the owner's name after the vehicle
        /// line.
        /// </summary>
        public override string ToString() => $"{Rules.VehicleLine(Vehicle)}  ({Client.Name})";
    }
}
