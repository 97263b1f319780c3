/*
 * Builds the settings page's editing dialogs out of plain controls. Each public method reads the
 * values it starts from (the given Shop or a catalogue fetched from AppState.Data) and lays out a
 * body with an error InfoBar at its foot. It then hands its save to Ui.OnPrimary and returns
 * whether ShowAsync ended with the primary button. Checks inside a save throw
 * InvalidOperationException whose message is a text key such as "workshop.hours.invalid", not a
 * worded sentence. Brands and Insurers load their catalogue before showing; if that fails, Fail
 * reports it in the same bar and the save button starts disabled.
 */
using System.Globalization;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace TeltaLix.Talleres.Views;

/// <summary>
/// The settings page's editing dialogs, one per part of the shop's card. Each returns true when
/// something was saved, so the page reloads the shop.
/// </summary>
public static class ShopDialogs
{
    /// <summary>Name, contact, address and services.</summary>
    public static async Task<bool> Details(Shop shop)
    {
        var s = AppState.S;
        // The draft gives the starting values; the save below builds a fresh ShopDraft from the
        // controls, so a field not shown here is not carried into it.
        var d = ShopDraft.Of(shop);
        var name = Ui.Box(s.T("workshop.field.name"), d.Name, 120);
        // The stored number is shown through Rules.FormatPhone, but whatever the box holds on save
        // is sent as typed.
        var phone = Ui.Box(s.T("workshop.field.phone"), Rules.FormatPhone(d.Phone), 30, InputScopeNameValue.TelephoneNumber);
        var email = Ui.Box(s.T("workshop.field.email"), d.Email, 200, InputScopeNameValue.EmailSmtpAddress);
        var address = Ui.Box(s.T("workshop.field.address"), d.Address, 200);
        // SelectedItem matches the stored department by string equality; a department missing from
        // Rules.Departments leaves nothing selected, and the save then sends "".
        var department = new ComboBox
        {
            Header = s.T("workshop.field.department"), ItemsSource = Rules.Departments,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = Rules.Departments.FirstOrDefault(x => x == d.Department),
        };
        var city = Ui.Box(s.T("workshop.field.city"), d.City, 100);
        // Each service's key rides in Tag, so the save sends keys, not the translated labels shown
        // as Content.
        var services = Rules.WorkshopServices
            .Select(x => new CheckBox { Content = s.T("workshop.service." + x), Tag = x, IsChecked = d.Services.Contains(x) })
            .ToList();

        var error = Ui.HiddenError();
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(name);
        body.Children.Add(ClientDialogs.Columns(phone, email, address, city));
        body.Children.Add(department);
        body.Children.Add(Ui.Strong(s.T("workshop.field.services")));
        body.Children.Add(Wrap(services));
        body.Children.Add(error);

        var dialog = Ui.Dialog(s.T("workshop.home.details"), body, s.T("workshop.save"), s.T("workshop.cancel"));
        // Save is re-enabled only while the trimmed name is non-empty: a name of only spaces
        // disables it.
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        Ui.OnPrimary(dialog, error, () => AppState.Data.UpdateShop(shop.Id, new ShopDraft
        {
            Name = name.Text, Phone = phone.Text, Email = email.Text, Address = address.Text,
            Department = department.SelectedItem as string ?? "", City = city.Text,
            Services = services.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList(),
        }));
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>The week: for each day whether the shop opens, and from when to when.</summary>
    public static async Task<bool> Hours(Shop shop)
    {
        var s = AppState.S;
        // Keeps every day's controls, open or not, so the save can read back which days are ticked
        // and their times.
        var rows = new List<(int Day, CheckBox Open, TimePicker From, TimePicker To)>();
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Days run 1 to 7 and each takes grid row day - 1, so day 1 is the top row.
        for (var day = 1; day <= 7; day++)
        {
            // A day with no stored slot starts unticked, with 08:00–18:00 offered in case it is
            // ticked.
            var slot = shop.OpeningHours?.FirstOrDefault(x => x.Day == day);
            var open = new CheckBox { Content = s.Weekday(day), IsChecked = slot is not null, VerticalAlignment = VerticalAlignment.Center };
            var from = Clock(slot?.Open ?? "08:00");
            var to = Clock(slot?.Close ?? "18:00");
            // The time pickers follow the tick box, both on the first render and on every later
            // change.
            void Enable() => from.IsEnabled = to.IsEnabled = open.IsChecked == true;
            open.Checked += (_, _) => Enable();
            open.Unchecked += (_, _) => Enable();
            Enable();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach (var (element, column) in new (FrameworkElement, int)[] { (open, 0), (from, 1), (to, 2) })
            {
                Grid.SetRow(element, day - 1);
                Grid.SetColumn(element, column);
                grid.Children.Add(element);
            }
            rows.Add((day, open, from, to));
        }

        var error = Ui.HiddenError();
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(grid);
        body.Children.Add(Ui.Secondary(s.T("workshop.hours.footer"), caption: true));
        body.Children.Add(error);
        var dialog = Ui.Dialog(s.T("workshop.hours.title"), body, s.T("workshop.save"), s.T("workshop.cancel"));
        Ui.OnPrimary(dialog, error, () =>
        {
            // Only ticked days are sent; an unticked day is closed. A picker with no time yields
            // "00:00" through Text.
            var days = rows.Where(r => r.Open.IsChecked == true).Select(r => new OpeningDay
            {
                Day = r.Day, Open = Text(r.From.SelectedTime), Close = Text(r.To.SelectedTime),
            }).ToList();
            // "HH:mm" compares as the time it is.
            if (days.Any(x => string.CompareOrdinal(x.Close, x.Open) <= 0))
                throw new InvalidOperationException("workshop.hours.invalid");
            // Reached only when every open day closes strictly after it opens: 08:00–18:00 passes,
            // while 18:00–18:00 or 18:00–09:00 throws the "invalid" key.
            return AppState.Data.SaveHours(shop.Id, days);
        });
        return await dialog.ShowAsync() == ContentDialogResult.Primary;

        // The stored time must be "HH:mm" text for ParseExact; the picker steps in quarters of an
        // hour on a 24-hour clock.
        static TimePicker Clock(string time) => new()
        {
            MinuteIncrement = 15, ClockIdentifier = "24HourClock", MinWidth = 0,
            SelectedTime = TimeSpan.ParseExact(time, "hh\\:mm", CultureInfo.InvariantCulture),
        };
        // "hh" is the TimeSpan's hour part, so 9 hours 30 minutes becomes "09:30", the same shape
        // the ordinal comparison above relies on.
        static string Text(TimeSpan? t) => (t ?? TimeSpan.Zero).ToString("hh\\:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>The Google Maps link; empty clears it.</summary>
    public static async Task<bool> Place(Shop shop)
    {
        var s = AppState.S;
        var url = Ui.Box(s.T("workshop.place.maps"), shop.MapsUrl ?? "", 500, InputScopeNameValue.Url);
        var error = Ui.HiddenError();
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(url);
        body.Children.Add(Ui.Secondary(s.T("workshop.place.footer"), caption: true));
        body.Children.Add(error);
        var dialog = Ui.Dialog(s.T("workshop.place.title"), body, s.T("workshop.save"), s.T("workshop.cancel"));
        Ui.OnPrimary(dialog, error, () =>
        {
            // Spaces around the link are dropped; an empty result is sent as is, which clears the
            // stored link.
            var link = url.Text.Trim();
            if (link.Length > 0 && !Rules.IsMapsUrl(link)) throw new InvalidOperationException("workshop.place.invalid");
            return AppState.Data.SavePlace(shop.Id, link);
        });
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The accent colour, or with <paramref name="second"/> the second one: a swatch of the palette or a
    /// typed hex code; an empty code is the default. The other colour stays as it is.
    /// </summary>
    public static async Task<bool> Colour(Shop shop, bool second)
    {
        var s = AppState.S;
        // The box starts with whichever of the two colours is being edited; its length is capped
        // at 7 characters.
        var hex = Ui.Box(s.T("workshop.colors.hex"), (second ? shop.Accent2Color : shop.AccentColor) ?? "", 7);
        hex.PlaceholderText = s.T("workshop.colors.none");
        var clear = new Button { Content = s.T("workshop.colors.none"), VerticalAlignment = VerticalAlignment.Bottom };
        // Emptying the box is how "no colour" is chosen; the save turns an empty box into null.
        clear.Click += (_, _) => hex.Text = "";

        var palette = new Grid { RowSpacing = 2, ColumnSpacing = 2 };
        // The column count comes from the first family's row, so every family is laid out against
        // that many columns.
        for (var step = 0; step < ShopColour.Palette[0].Length; step++)
            palette.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (var family = 0; family < ShopColour.Palette.Length; family++)
        {
            palette.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var step = 0; step < ShopColour.Palette[family].Length; step++)
            {
                // Rows are colour families and columns their steps; clicking a swatch only copies
                // its code into the box, which stays the one source the save reads.
                var code = ShopColour.Palette[family][step];
                var swatch = new Button
                {
                    Width = 28, Height = 20, Padding = new Thickness(0), CornerRadius = new CornerRadius(3),
                    Background = VehicleTag.Brush(new ShopColour.Swatch(code, null, family)),
                    BorderBrush = Ui.Brush("ControlStrokeColorDefaultBrush"),
                };
                ToolTipService.SetToolTip(swatch, code);
                swatch.Click += (_, _) => hex.Text = code;
                Grid.SetRow(swatch, family);
                Grid.SetColumn(swatch, step);
                palette.Children.Add(swatch);
            }
        }

        var error = Ui.HiddenError();
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(palette);
        body.Children.Add(AppointmentDialogs.Split(hex, clear));
        body.Children.Add(error);
        var dialog = Ui.Dialog(s.T(second ? "workshop.colors.accent2" : "workshop.colors.accent"), body,
            s.T("workshop.save"), s.T("workshop.cancel"), width: 420);
        Ui.OnPrimary(dialog, error, () =>
        {
            string? chosen = null;
            // Text that Rules.HexOf cannot read throws the "invalid" key instead of saving.
            if (hex.Text.Trim().Length > 0)
                chosen = Rules.HexOf(hex.Text) ?? throw new InvalidOperationException("workshop.colors.invalid");
            // Both colours are always sent: the one not being edited is passed back unchanged from
            // the shop. With second true and an empty box, this sends (AccentColor, null),
            // clearing only the second colour.
            return AppState.Data.SaveColors(shop.Id, second ? shop.AccentColor : chosen, second ? chosen : shop.Accent2Color);
        });
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>The official brands the shop works on, ticked from the catalogue, and whether it takes others too.</summary>
    public static async Task<bool> Brands(Shop shop)
    {
        var s = AppState.S;
        // Splits the shop's brands into the official names and the flag for working on others.
        var (official, others) = Rules.BrandsOf(shop);
        var error = Ui.HiddenError();
        var names = new List<string>();
        // A failed catalogue load leaves names empty and opens the error bar; the dialog still
        // shows the shop's own brands.
        try { names = (await AppState.Data.Brands()).Select(b => b.Brand).ToList(); }
        catch (Exception e) { Fail(error, e, "brands"); }
        // A brand the shop has that the catalogue lacks stays on the list.
        names = names.Union(official).ToList();
        // Union also drops duplicates: catalogue [A, B] with official [B, C] gives [A, B, C],
        // ticked B and C.
        var boxes = names.Select(n => new CheckBox { Content = n, IsChecked = official.Contains(n) }).ToList();
        var all = new ToggleSwitch { Header = s.T("workshop.brands.others"), IsOn = others };

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Wrap(boxes));
        body.Children.Add(all);
        body.Children.Add(error);
        var dialog = Ui.Dialog(s.T("workshop.brands.official"), body, s.T("workshop.save"), s.T("workshop.cancel"));
        // Set after the catalogue load, so a failed load leaves saving disabled and the shop's
        // brands are not overwritten from a partial list.
        dialog.IsPrimaryButtonEnabled = !error.IsOpen;
        // The ticked boxes' Content is the brand name itself, and is sent along with the toggle's
        // state.
        Ui.OnPrimary(dialog, error, () => AppState.Data.SaveBrands(shop.Id,
            boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content).ToList(), all.IsOn));
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>The insurers the shop works with, ticked from the catalogue.</summary>
    public static async Task<bool> Insurers(Shop shop)
    {
        var s = AppState.S;
        var error = Ui.HiddenError();
        var catalogue = new List<InsurerOption>();
        try { catalogue = await AppState.Data.Insurers(); }
        catch (Exception e) { Fail(error, e, "insurers"); }
        // Each insurer's Id rides in Tag and is what gets saved; a shop with no InsurerIds starts
        // with every box unticked.
        var boxes = catalogue
            .Select(i => new CheckBox { Content = i.Brand, Tag = i.Id, IsChecked = shop.InsurerIds?.Contains(i.Id) == true })
            .ToList();

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Wrap(boxes));
        body.Children.Add(error);
        var dialog = Ui.Dialog(s.T("workshop.insurers.title"), body, s.T("workshop.save"), s.T("workshop.cancel"));
        // As with brands: after a failed catalogue load nothing can be saved.
        dialog.IsPrimaryButtonEnabled = !error.IsOpen;
        Ui.OnPrimary(dialog, error, () => AppState.Data.SaveInsurers(shop.Id,
            boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList()));
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>A new password for the signed-in account.</summary>
    public static async Task<bool> Password()
    {
        var s = AppState.S;
        // Input is capped at 72 characters.
        var password = new PasswordBox { Header = s.T("workshop.password.new"), MaxLength = 72 };
        var error = Ui.HiddenError();
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Ui.Secondary(s.T("workshop.password.lead")));
        body.Children.Add(password);
        body.Children.Add(error);
        var dialog = Ui.Dialog(s.T("workshop.password.title"), body, s.T("workshop.save"), s.T("workshop.cancel"), width: 400);
        // Starts disabled and is enabled once at least one character is typed; unlike the shop's
        // name, spaces count.
        dialog.IsPrimaryButtonEnabled = false;
        password.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = password.Password.Length > 0;
        Ui.OnPrimary(dialog, error, async () =>
        {
            // The app's own refusal carries its key; the server's is worded for a password.
            try { await AppState.Auth.SetPassword(password.Password); }
            catch (ApiException x) { throw new InvalidOperationException(ErrorKeys.OfPassword(x)); }
        });
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Logs the failure under its label, then shows the translated message for the exception's key
    /// in the dialog's own bar.
    /// </summary>
    static void Fail(InfoBar error, Exception e, string what)
    {
        Log.Write(what + ": " + e.Message);
        error.Message = AppState.T(ErrorKeys.Of(e));
        error.IsOpen = true;
    }

    static VariableSizedWrapGrid Wrap(IEnumerable<CheckBox> boxes)
    {
        // Check boxes flow left to right and wrap, each in a 170-pixel slot.
        var panel = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 170 };
        foreach (var box in boxes) panel.Children.Add(box);
        return panel;
    }
}
