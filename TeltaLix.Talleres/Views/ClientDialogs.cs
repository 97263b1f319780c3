/*
 * Builds the dialogs for editing a client, editing or adding a vehicle, and creating a client
 * together with a first vehicle. ClientFields and VehicleFields create their input controls in
 * Build and read them back into drafts in Draft, so Build has to run before Draft. Each public
 * method places the fields above a hidden error element inside a dialog and ties the save button's
 * enabled state to field edits. It then hands the save call to Ui.OnPrimary and turns the
 * ShowAsync result into its return value. Insurer options are fetched before the vehicle fields
 * are built.
 */
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace TeltaLix.Talleres.Views;

/// <summary>
/// Client and vehicle editing dialogs. A new client is added together with their first vehicle.
/// </summary>
public static class ClientDialogs
{
    /// <summary>
    /// Places the items two per row, left to right: item i goes to row i / 2 and column i % 2. For
    /// example, five items fill three rows, and the fifth sits alone in the left column of row 2.
    /// </summary>
    internal static Grid Columns(params FrameworkElement[] items)
    {
        var g = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Adds one auto-height row per pair, rounding up. For five items, i takes the values 0, 2
        // and 4, which gives three rows.
        for (int i = 0; i < items.Length; i += 2)
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < items.Length; i++)
        {
            Grid.SetRow(items[i], i / 2);
            Grid.SetColumn(items[i], i % 2);
            g.Children.Add(items[i]);
        }
        return g;
    }

    static async Task<List<InsurerOption>> Insurers()
    {
        // An unreachable registry leaves the insurer choice empty rather than blocking the form.
        try { return await AppState.Data.Insurers(); }
        catch (Exception ex) { Log.Write("insurers: " + ex.Message); return new List<InsurerOption>(); }
    }

    /// <summary>
    /// Holds the client text boxes. They are assigned only in Build, so Draft and the Name handlers
    /// in the public methods depend on Build having run.
    /// </summary>
    sealed class ClientFields
    {
        public TextBox Name = null!, Document = null!, Phone = null!, Email = null!, Address = null!, Notes = null!;

        public UIElement Build(ClientDraft d)
        {
            var s = AppState.S;
            Name = Ui.Box(s.T("clients.field.name"), d.Name, 200);
            Document = Ui.Box(s.T("clients.field.document"), d.Document, 40);
            // A stored phone number that starts with '+' is shown through Rules.FormatPhone, and
            // any other number is shown as stored. Draft later reads back whatever text is
            // displayed.
            Phone = Ui.Box(s.T("workshop.field.phone"), d.Phone.StartsWith('+') ? Rules.FormatPhone(d.Phone) : d.Phone, 30, InputScopeNameValue.TelephoneNumber);
            Email = Ui.Box(s.T("clients.field.email"), d.Email, 200, InputScopeNameValue.EmailSmtpAddress);
            Address = Ui.Box(s.T("workshop.field.address"), d.Address, 200);
            Notes = new TextBox { Header = s.T("clients.field.notes"), Text = d.Notes, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxLength = 2000 };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Name);
            panel.Children.Add(Columns(Document, Phone, Email, Address));
            panel.Children.Add(Notes);
            return panel;
        }

        /// <summary>
        /// Copies the box texts exactly as typed, with no trimming or checks.
        /// </summary>
        public ClientDraft Draft() => new()
        {
            Name = Name.Text, Document = Document.Text, Phone = Phone.Text,
            Email = Email.Text, Address = Address.Text, Notes = Notes.Text,
        };
    }

    sealed class VehicleFields
    {
        TextBox plate = null!, taxId = null!, brand = null!, model = null!, trim = null!, year = null!;
        TextBox vin = null!, engine = null!, color = null!;
        ComboBox department = null!, insurer = null!, bodyType = null!;
        /// <summary>
        /// Kept from Build so that Draft can map the insurer combo's index back to an id. Its order
        /// must match the combo items that follow the leading "none" entry.
        /// </summary>
        List<InsurerOption> insurers = new();
        /// <summary>
        /// Raised only when the plate, brand, model or VIN text changes. Edits to the other fields
        /// do not raise it.
        /// </summary>
        public event Action? Changed;

        public UIElement Build(VehicleDraft d, List<InsurerOption> options)
        {
            var s = AppState.S;
            insurers = options;
            plate = Ui.Box(s.T("vehicle.fieldPlate"), d.Plate, 12);
            plate.CharacterCasing = CharacterCasing.Upper;
            taxId = Ui.Box(s.T("vehicle.fieldTaxId"), d.TaxId, 20, InputScopeNameValue.Number);
            department = new ComboBox
            {
                Header = s.T("vehicle.fieldDepartment"), ItemsSource = Rules.Departments,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                // Match names, not the choice's index, so the stored value follows the list's
                // order if it ever changes.
                SelectedItem = Rules.Departments.FirstOrDefault(x => x == d.Department),
            };
            brand = Ui.Box(s.T("vehicle.fieldBrand"), d.Brand, 60);
            model = Ui.Box(s.T("vehicle.fieldModel"), d.Model, 60);
            trim = Ui.Box(s.T("vehicle.fieldTrim"), d.Trim, 60);
            year = Ui.Box(s.T("vehicle.fieldYear"), d.Year, 4, InputScopeNameValue.Number);
            vin = Ui.Box(s.T("vehicle.fieldVinLong"), d.Vin, 30);
            vin.CharacterCasing = CharacterCasing.Upper;
            engine = Ui.Box(s.T("vehicle.fieldEngineNumber"), d.EngineNumber, 30);
            engine.CharacterCasing = CharacterCasing.Upper;
            color = Ui.Box(s.T("vehicle.fieldColor"), d.Color, 40);
            // A "choose" placeholder sits at index 0, so each combo index is the Rules.BodyTypes
            // index plus one.
            var bodyTypes = new List<string> { s.T("workshop.field.choose") };
            bodyTypes.AddRange(Rules.BodyTypes.Select(b => s.T("native.vehicle.bodyType." + b)));
            // A VehicleType that is not in Rules.BodyTypes gives an IndexOf of -1, so +1 selects
            // the placeholder. The body type at array index 2 selects combo item 3.
            bodyType = new ComboBox
            {
                Header = s.T("vehicle.fieldType"), ItemsSource = bodyTypes,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SelectedIndex = Array.IndexOf(Rules.BodyTypes, d.VehicleType) + 1,
            };
            // Entry 0 means no insurer, and the option brands follow in the order of options.
            var insurerNames = new List<string> { s.T("clients.insurer.none") };
            insurerNames.AddRange(options.Select(o => o.Brand));
            // A null InsurerId selects 0, and so does an id that is missing from options, since
            // FindIndex returns -1 and -1 + 1 = 0. Saving from that state then stores no insurer.
            insurer = new ComboBox
            {
                Header = s.T("vehicle.fieldInsurer"), ItemsSource = insurerNames,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                SelectedIndex = d.InsurerId == null
                    ? 0 : Math.Max(0, options.FindIndex(o => o.Id == d.InsurerId) + 1),
            };
            foreach (var text in new[] { plate, brand, model, vin })
                text.TextChanged += (_, _) => Changed?.Invoke();
            // The argument order sets the layout: plate and tax id share row 0, brand and model
            // row 1, and so on up to department and insurer in row 5.
            return Columns(plate, taxId, brand, model, trim, year, vin, engine, bodyType, color, department, insurer);
        }

        /// <summary>
        /// Reverses the +1 offsets from Build. Index 0 yields an empty body type or a null insurer,
        /// and a department with nothing selected yields "".
        /// </summary>
        public VehicleDraft Draft() => new()
        {
            Plate = plate.Text, TaxId = taxId.Text, Department = department.SelectedItem as string ?? "",
            Brand = brand.Text, Model = model.Text, Trim = trim.Text, Year = year.Text, Vin = vin.Text,
            EngineNumber = engine.Text, Color = color.Text,
            VehicleType = bodyType.SelectedIndex > 0 ? Rules.BodyTypes[bodyType.SelectedIndex - 1] : "",
            InsurerId = insurer.SelectedIndex > 0 ? insurers[insurer.SelectedIndex - 1].Id : null,
        };
    }

    /// <summary>
    /// Edits an existing client's details. Returns true when the changes were saved.
    /// </summary>
    public static async Task<bool> EditClient(ShopClient client)
    {
        var s = AppState.S;
        var fields = new ClientFields();
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(fields.Build(ClientDraft.Of(client)));
        var error = Ui.HiddenError();
        panel.Children.Add(error);

        var dialog = Ui.Dialog(s.T("clients.new.client"), panel,
            s.T("workshop.save"), s.T("workshop.cancel"), null, 560);
        // The save button follows only edits to the name. A name that is empty after trimming
        // disables it.
        fields.Name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = fields.Name.Text.Trim().Length > 0;
        // The draft is read when the save runs, so it holds the values at that moment.
        Ui.OnPrimary(dialog, error, () => AppState.Data.UpdateClient(client.Id, fields.Draft()));
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Edits a client's vehicle, or adds one when none is given.
    /// Returns true when the vehicle was saved or removed.
    /// </summary>
    public static async Task<bool> EditVehicle(ShopClient client, ShopVehicle? vehicle)
    {
        var s = AppState.S;
        var fields = new VehicleFields();
        var panel = new StackPanel { Spacing = 12 };
        // A new vehicle starts from an empty draft. The insurer list is awaited before any control
        // is built.
        panel.Children.Add(fields.Build(vehicle == null ? new VehicleDraft() : VehicleDraft.Of(vehicle), await Insurers()));
        var error = Ui.HiddenError();
        panel.Children.Add(error);

        var dialog = Ui.Dialog(vehicle == null
                ? s.T("clients.new.addVehicle") : s.T("workshop.edit"),
            panel, s.T("workshop.save"), s.T("workshop.cancel"),
            vehicle == null ? null : s.T("clients.vehicle.remove"), 560);
        // A new vehicle starts with save disabled until typing gives the draft data; an existing
        // vehicle can be saved right away.
        dialog.IsPrimaryButtonEnabled = vehicle != null;
        // Builds a fresh draft on each plate, brand, model or VIN edit and checks HasData.
        fields.Changed += () => dialog.IsPrimaryButtonEnabled = fields.Draft().HasData;
        // vehicle?.Id is null for a new vehicle, and that is the only thing telling SaveVehicle to
        // add rather than update.
        Ui.OnPrimary(dialog, error, () => AppState.Data.SaveVehicle(AppState.Shop.Id, client.Id, fields.Draft(), vehicle?.Id));

        // Primary saves, X keeps things as they are, and the secondary button is the deletion.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary) return true;
        // Closing the dialog or cancelling returns false. The Secondary result leads on only when
        // a vehicle exists.
        if (result != ContentDialogResult.Secondary || vehicle == null) return false;
        // Deletion needs a second confirmation that names the vehicle.
        if (!await Ui.Confirm(s.T("clients.vehicle.remove"), Rules.VehicleLine(vehicle), s.T("clients.vehicle.remove")))
            return false;
        // A failed delete is logged and its mapped error message is shown in a close-only dialog,
        // and false is returned because nothing changed.
        try { await AppState.Data.DeleteVehicle(vehicle.Id); }
        catch (Exception ex)
        {
            Log.Write("remove vehicle: " + ex.Message);
            await Ui.Dialog(s.T("clients.vehicle.remove"), Ui.Text(s.T(ErrorKeys.Of(ex))), null, s.T("native.web.close"), width: 400).ShowAsync();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Opens the form for a new client. The client is saved together with their first vehicle.
    /// Returns the saved client's id, or null when the fitter backs out.
    /// </summary>
    public static async Task<string?> NewClient()
    {
        var s = AppState.S;
        var client = new ClientFields();
        var vehicle = new VehicleFields();
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Ui.Strong(s.T("clients.new.client"), false));
        panel.Children.Add(client.Build(new ClientDraft()));
        var vehicleHeader = Ui.Strong(s.T("clients.new.vehicle"), false);
        vehicleHeader.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(vehicleHeader);
        panel.Children.Add(vehicle.Build(new VehicleDraft(), await Insurers()));
        var error = Ui.HiddenError();
        panel.Children.Add(error);

        var dialog = Ui.Dialog(s.T("clients.new.title"), panel,
            s.T("clients.new.save"), s.T("workshop.cancel"), null, 600);
        // Save stays disabled until a non-blank client name is typed. Vehicle edits do not change
        // this.
        dialog.IsPrimaryButtonEnabled = false;
        client.Name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = client.Name.Text.Trim().Length > 0;
        // Set by the save closure. It stays null unless CreateClient completes.
        string? id = null;
        Ui.OnPrimary(dialog, error, async () =>
        {
            // The client is created with a one-element vehicle array built from the vehicle
            // fields.
            id = await AppState.Data.CreateClient(AppState.Shop.Id, client.Draft(), new[] { vehicle.Draft() });
        });
        // Returns null unless the dialog closed through save and an id came back.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || id == null)
            return null;

        // Offer an appointment for the new client's first vehicle right away; a failure here
        // leaves the saved client as it is.
        try
        {
            // Reads the client back so the booking uses the saved vehicle with its stored data.
            var fresh = await AppState.Data.GetClient(AppState.Shop.Id, id);
            if (fresh?.Vehicles.FirstOrDefault() is { } v)
            {
                // Proposes a time range from the shop's opening hours and the current time.
                var (start, end) = Rules.OpeningSlot(AppState.Shop.OpeningHours, AppState.Now);
                await AppointmentDialogs.Edit(new AppointmentDraft(null, start, end, fresh, v));
            }
        }
        catch (Exception ex)
        {
            Log.Write("book new client: " + ex.Message);
        }
        // The new id is returned whether the booking step ran, was skipped or failed.
        return id;
    }
}
