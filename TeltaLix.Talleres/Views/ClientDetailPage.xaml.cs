/*
 * Shows one shop client: OnNavigatedTo resolves the client id, then Load fetches the insurer brand
 * map and the client and rebuilds the Body panel from scratch. The rebuilt panel holds a
 * two-column details card, contact buttons, a vehicles card and, for each vehicle with a
 * VehicleId, a card of shared data built by SharedRows. The insurer map is fetched before anything
 * is built because vehicle rows and policy rows read it. The edit and add-vehicle buttons and
 * vehicle clicks open dialogs and call Load again when the dialog returns true, while the delete
 * button confirms, deletes and leaves the page.
 */
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TeltaLix.Talleres.Views;

public sealed partial class ClientDetailPage : Page
{
    /// <summary>
    /// Set by OnNavigatedTo; it stays empty when the parameter is not a string, or when the shop
    /// has no clients in the "demo-shared" case, and Load still requests a client with it.
    /// </summary>
    private string id = "";
    /// <summary>
    /// Null until Load finds a client; OnEdit, OnAddVehicle and OnDelete check it, so they do
    /// nothing before loading or when the client was not found.
    /// </summary>
    private ShopClient? client;
    /// <summary>
    /// Maps insurer id to brand; if fetching fails it keeps its earlier contents, and policy rows
    /// then fall back to the raw insurer id.
    /// </summary>
    private Dictionary<string, string> insurers = new();

    public ClientDetailPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        id = e.Parameter as string ?? "";
        // For "demo-shared", picks the first client having a vehicle with a VehicleId, since only
        // those vehicles get shared-data cards, then the first client at all, then the empty
        // string.
        if (id == "demo-shared")
        {
            var shared = await AppState.Data.ListClients(AppState.Shop.Id);
            id = shared.FirstOrDefault(c => c.Vehicles.Any(v => v.VehicleId != null))?.Id
                ?? shared.FirstOrDefault()?.Id ?? "";
        }
        await Load();
    }

    private async Task Load()
    {
        var s = AppState.S;
        try
        {
            // An insurer failure is only logged so the page still renders; a client failure
            // reaches the outer catch and shows the error bar instead.
            try
            {
                var list = await AppState.Data.Insurers();
                insurers = list.ToDictionary(i => i.Id, i => i.Brand);
            }
            catch (Exception ex) { Log.Write("insurers: " + ex.Message); }
            client = await AppState.Data.GetClient(AppState.Shop.Id, id);
        }
        catch (Exception ex)
        {
            Log.Write("client: " + ex.Message);
            Spinner.Visibility = Visibility.Collapsed;
            Error.Message = s.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
            // The Contains check keeps the error bar from being inserted twice when the same Body
            // already holds it.
            if (!Body.Children.Contains(Error)) Body.Children.Insert(0, Error);
            return;
        }
        // Clearing removes the spinner, any error bar and the sections of an earlier Load, so a
        // reload does not duplicate content.
        Body.Children.Clear();
        if (client is null)
        {
            Body.Children.Add(Ui.Secondary(s.T("clients.notFound"), center: true));
            return;
        }

        // The first crumb is the clients title, the only one OnCrumb reacts to.
        Crumbs.ItemsSource = new[] { AppState.T("clients.title"), client.Name };
        Commands.IsEnabled = true;

        var c = client!;
        Body.Children.Add(Section(s.T("clients.new.client")));
        var details = new Grid { ColumnSpacing = 32, RowSpacing = 16 };
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var fields = new[]
        {
            Ui.Field(s.T("clients.field.name"), c.Name),
            Ui.Field(s.T("clients.field.document"), Rules.FormatDocument(c.Document)),
            Ui.Field(s.T("workshop.field.phone"), Rules.FormatPhone(c.Phone)),
            Ui.Field(s.T("clients.field.email"), c.Email ?? ""),
            Ui.Field(s.T("workshop.field.address"), c.Address ?? ""),
            Ui.Field(s.T("clients.field.notes"), c.Notes ?? ""),
        };
        // Places two fields per row: field i goes to row i / 2 and column i % 2, and a new
        // auto-height row is added at each even index; with six fields, field 3 lands in row 1,
        // column 1 and three rows exist.
        for (var i = 0; i < fields.Length; i++)
        {
            if (i % 2 == 0) details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(fields[i], i / 2);
            Grid.SetColumn(fields[i], i % 2);
            details.Children.Add(fields[i]);
        }
        Body.Children.Add(Ui.Card(details, new Thickness(20)));

        // The contact row is added only when there is a phone or an email to act on.
        if (!string.IsNullOrEmpty(c.Phone) || !string.IsNullOrEmpty(c.Email))
        {
            var contact = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            if (!string.IsNullOrEmpty(c.Phone))
            {
                Action("\uE717", s.T("vehicle.overview.callButton") + " " + Rules.FormatPhone(c.Phone), "tel:" + c.Phone);
                // The WhatsApp link needs digits only, so all other characters are stripped; fewer
                // than 8 digits gives no WhatsApp button, while the call button still uses the
                // phone as entered.
                var digits = new string(c.Phone.Where(char.IsDigit).ToArray());
                if (digits.Length >= 8) Action("\uE8BD", "WhatsApp", "https://wa.me/" + digits);
            }
            if (!string.IsNullOrEmpty(c.Email)) Action("\uE715", c.Email, "mailto:" + c.Email);

            // Local function defined after its calls, which C# allows; it captures contact, so
            // each button lands in this row.
            void Action(string glyph, string label, string url)
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                content.Children.Add(Ui.Icon(glyph, 14));
                content.Children.Add(new TextBlock { Text = label });
                var b = new Button { Content = content };
                b.Click += (_, _) => AppState.Open(url);
                contact.Children.Add(b);
            }
            Body.Children.Add(contact);
        }

        Body.Children.Add(Section(s.T("clients.col.vehicles")));
        var vehicles = new StackPanel();
        if (c.Vehicles.Count > 0)
        {
            // Each VehicleRow gets the insurers map, which is why Load fills it before building
            // this list.
            var list = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                IsItemClickEnabled = true,
                ItemTemplate = (DataTemplate)Resources["VehicleTemplate"],
                ItemsSource = c.Vehicles.Select(v => new VehicleRow(v, insurers)).ToList(),
            };
            list.ItemClick += async (_, args) =>
            {
                // The clicked item is cast back to VehicleRow to reach its vehicle; the page
                // reloads only when the dialog returns true.
                if (await ClientDialogs.EditVehicle(c, ((VehicleRow)args.ClickedItem).Vehicle)) await Load();
            };
            vehicles.Children.Add(list);
        }
        else
        {
            vehicles.Children.Add(new TextBlock
            {
                Text = s.T("clients.vehicle.none"),
                Style = Ui.Style("SecondaryTextStyle"),
                Margin = new Thickness(0, 12, 0, 12),
            });
        }
        var add = new HyperlinkButton { Content = s.T("clients.new.addVehicle"), Margin = new Thickness(-12, 4, 0, 4) };
        // Reuses the OnAddVehicle handler so the inline link and the command share one path.
        add.Click += (_, _) => OnAddVehicle(add, new RoutedEventArgs());
        vehicles.Children.Add(add);
        Body.Children.Add(Ui.Card(vehicles, new Thickness(20, 4, 20, 4)));

        // Shared data is fetched one vehicle at a time; a failure is logged and treated as no
        // data, so that vehicle gets no card and the loop goes on.
        foreach (var v in c.Vehicles.Where(v => v.VehicleId != null))
        {
            SharedData? shared = null;
            try { shared = await AppState.Data.ClientShared(v.Id); }
            catch (Exception ex) { Log.Write("shared: " + ex.Message); }
            var rows = SharedRows(shared);
            // Vehicles with nothing to show get no section title or card.
            if (rows.Count == 0) continue;
            Body.Children.Add(Section(s.T("clients.shared.title") + ": " + Rules.VehicleLine(v)));
            var d = new Grid { ColumnSpacing = 32, RowSpacing = 16 };
            d.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            d.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < rows.Count; i++)
            {
                if (i % 2 == 0) d.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var f = Ui.CopyField(rows[i].Label, rows[i].Value);
                Grid.SetRow(f, i / 2);
                Grid.SetColumn(f, i % 2);
                d.Children.Add(f);
            }
            Body.Children.Add(Ui.Card(d, new Thickness(20)));
        }
    }

    /// <summary>
    /// Pairs a key in the Libreta data with the string key of its label; the order here sets the
    /// order of the rows.
    /// </summary>
    private static readonly (string, string)[] LibretaLabels =
    {
        ("plate", "vehicle.fieldPlate"), ("department", "vehicle.fieldDepartment"), ("tax_id", "vehicle.fieldTaxId"),
        ("brand", "vehicle.fieldBrand"), ("model", "vehicle.fieldModel"), ("trim", "vehicle.fieldTrim"),
        ("year", "vehicle.fieldYear"), ("color", "vehicle.fieldColor"), ("vin", "vehicle.fieldVinLong"),
        ("engine_number", "vehicle.fieldEngineNumber"), ("engine_cc", "native.vehicle.fieldEngineCC"),
        ("passengers", "native.vehicle.fieldPassengers"), ("affectation", "native.vehicle.fieldAffectation"),
        ("registered_on", "native.vehicle.fieldRegisteredOn"),
    };

    /// <summary>
    /// Builds label and value rows: name, phone, email and license for each person, then one row
    /// per policy, then Libreta fields in table order; null data gives an empty list.
    /// </summary>
    private List<(string Label, string Value)> SharedRows(SharedData? data)
    {
        var s = AppState.S;
        var rows = new List<(string, string)>();
        if (data is null) return rows;
        foreach (var p in data.People)
        {
            if (!string.IsNullOrEmpty(p.Name)) rows.Add((s.T("clients.field.name"), p.Name!));
            if (!string.IsNullOrEmpty(p.Phone)) rows.Add((s.T("workshop.field.phone"), Rules.FormatPhone(p.Phone)));
            if (!string.IsNullOrEmpty(p.Email)) rows.Add((s.T("clients.field.email"), p.Email!));
            // The license value joins document number, categories separated by spaces and the
            // expiry text with ", ", dropping null or empty parts; categories A and B with no
            // expiry give the document number followed by ", A B".
            if (p.License is { } lic)
                rows.Add((s.T("shopShare.license"),
                    string.Join(", ", new[]
                    {
                        lic.DocNumber, lic.Categories is null ? null : string.Join(" ", lic.Categories),
                        lic.ExpiryDate is null ? null : s.T("clients.shared.until", ("date", Date(lic.ExpiryDate))),
                    }.Where(x => !string.IsNullOrEmpty(x)))));
        }
        // Shows the insurer brand when the id is in the map, otherwise the id itself, and drops
        // empty parts as the license row does.
        foreach (var p in data.Policies)
            rows.Add((s.T("shopShare.policies"),
                string.Join(", ", new[]
                {
                    p.InsurerId != null && insurers.TryGetValue(p.InsurerId, out var brand) ? brand : p.InsurerId,
                    p.PolicyNumber,
                    p.ValidTo is null ? null : s.T("clients.shared.until", ("date", Date(p.ValidTo))),
                }.Where(x => !string.IsNullOrEmpty(x)))));
        // Skips keys that are missing or hold JSON null or undefined; other values use
        // JsonElement.ToString, and an empty result adds no row.
        if (data.Libreta is { } lib)
            foreach (var (key, label) in LibretaLabels)
                if (lib.TryGetValue(key, out var value) && value.ValueKind is not (System.Text.Json.JsonValueKind.Null or System.Text.Json.JsonValueKind.Undefined))
                {
                    var text = value.ToString();
                    if (text is { Length: > 0 }) rows.Add((s.T(label), text));
                }
        return rows;
    }

    /// <summary>
    /// Accepts only exact yyyy-MM-dd with the invariant culture and formats it as a short date in
    /// the app culture; any other text is returned unchanged.
    /// </summary>
    private static string Date(string iso)
        => System.DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
           ? d.ToString("d", AppState.S.Culture) : iso;

    private static TextBlock Section(string title)
        => new() { Text = title, Style = Ui.Style("SectionTitleStyle") };

    private async void OnEdit(object sender, RoutedEventArgs e)
    {
        // Reloads only when the dialog returns true, so a cancelled edit keeps the page as it is.
        if (client != null && await ClientDialogs.EditClient(client)) await Load();
    }

    private async void OnAddVehicle(object sender, RoutedEventArgs e)
    {
        if (client != null && await ClientDialogs.EditVehicle(client, null)) await Load();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // The text to copy comes from the button's Tag; a button without a string Tag copies
        // nothing.
        if (sender is Button b && b.Tag is string s) Ui.CopyText(b, s);
    }

    private void OnCrumb(BreadcrumbBar sender, BreadcrumbBarItemClickedEventArgs args)
    {
        // Only the first crumb, the clients list, navigates.
        if (args.Index != 0) return;
        // Goes back when the previous page is ClientsPage, so no second ClientsPage is stacked;
        // otherwise it navigates to a new one.
        if (Frame.CanGoBack && Frame.BackStack[^1].SourcePageType == typeof(ClientsPage)) Frame.GoBack();
        else Frame.Navigate(typeof(ClientsPage));
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (client is null) return;
        var s = AppState.S;
        // Stops unless the user confirms in the dialog.
        if (!await Ui.Confirm(s.T("clients.delete.button"),
                s.T("clients.delete.confirm", ("name", client.Name)), s.T("clients.delete.button"))) return;
        try
        {
            await AppState.Data.DeleteClient(client.Id);
            // Leaves the page after a successful delete, since the client no longer exists.
            if (Frame.CanGoBack) Frame.GoBack(); else Frame.Navigate(typeof(ClientsPage));
        }
        catch (Exception ex)
        {
            // On failure the page stays, and the error bar is shown at the top the same way Load
            // shows it.
            Error.Message = s.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
            if (!Body.Children.Contains(Error)) Body.Children.Insert(0, Error);
        }
    }
}
