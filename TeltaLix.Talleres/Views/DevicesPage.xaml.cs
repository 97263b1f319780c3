/*
 * Shows the shop's phones and PCs from AppState.Data as cards in Body, with a download QR in
 * QrSlot beside or below them. Load fetches the list, asks LiveRefresh.Same whether it matches the
 * stored sig, and calls Build to redraw Body from the data field. Each phone row has a menu whose
 * rename, sign-out and remove actions call the data service and then reload through Rename or Act.
 * Silent refreshes come from LiveRefresh and show no spinner or error banner, while loads started
 * by navigation or an action always redraw.
 */
using System.Threading.Tasks;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

public sealed partial class DevicesPage : Page
{
    // Seen within this span counts as open right now.
    private static readonly System.TimeSpan OpenFor = System.TimeSpan.FromMinutes(2);

    /// <summary>
    /// Newest fetched list; Build reads it once at the start and compares it again after awaiting
    /// the QR to see whether a newer load replaced it.
    /// </summary>
    private DevicesData? data;
    /// <summary>
    /// Set while any Load runs, but only silent loads check it, so a visible load may still start
    /// while another is in flight.
    /// </summary>
    private bool loading;

    // Comparison key for the last list and the minute it was read in, so a silent refresh with
    // nothing new does not rebuild the page.
    private string? sig;

    public DevicesPage()
    {
        InitializeComponent();
        // Periodic refreshes run silently.
        LiveRefresh.Attach(this, () => Load(true));
        // Re-places the QR on every resize, so the layout follows the window width.
        SizeChanged += (_, e) => PlaceQr(e.NewSize.Width);
    }

    // Below 1000 wide the QR goes under the list instead of beside it.
    private void PlaceQr(double width)
    {
        var narrow = width < 1000;
        Grid.SetColumn(QrSlot, narrow ? 0 : 1);
        Grid.SetRow(QrSlot, narrow ? 1 : 0);
    }

    /// <summary>
    /// The task is discarded; Load catches its own exceptions.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e) => _ = Load();

    private async Task Load(bool silent = false)
    {
        // A silent refresh is dropped while another load is still running.
        if (silent && loading) return;

        loading = true;

        // Only a visible load clears an old error and shows the spinner.
        if (!silent)
        {
            Error.IsOpen = false;
            Spinner.Visibility = Visibility.Visible;
        }

        try
        {
            var fresh = await AppState.Data.ListDevices(AppState.Shop.Id);
            // Whole minutes since the Unix epoch, e.g. 7,230 seconds gives 120.
            var minute = System.DateTimeOffset.Now.ToUnixTimeSeconds() / 60;

            // Also updates sig for the next comparison.
            var same = LiveRefresh.Same(ref sig, fresh, minute);

            // A visible load redraws even when nothing changed.
            if (silent && same)
                return;

            data = fresh;
            await Build();
        }
        catch (System.Exception ex)
        {
            // Failures are logged in both modes, but a silent refresh never opens the banner.
            Log.Write("devices: " + ex.Message);
            if (!silent)
            {
                Error.Message = AppState.T(ErrorKeys.Of(ex));
                Error.IsOpen = true;
            }
        }
        finally
        {
            // Runs after the early return as well, so a skipped silent refresh still clears the
            // flag and hides the spinner.
            loading = false;
            Spinner.Visibility = Visibility.Collapsed;
        }
    }

    private string Seen(System.DateTimeOffset at)
    {
        // A device seen 90 seconds ago reads as open; one seen 3 minutes ago gets the seen text
        // with its local time.
        var fresh = System.DateTimeOffset.Now - at < OpenFor;
        return fresh
            ? AppState.T("devices.open")
            : AppState.T("devices.seen", ("when", AppState.S.WhenInSentence(at.LocalDateTime)));
    }

    private async Task Build()
    {
        var d = data;
        if (d is null) return;
        var s = AppState.S;

        // The QR lives in QrSlot, not Body, so clearing here leaves it alone.
        Body.Children.Clear();

        // One card for the phones, one for the pcs.
        Body.Children.Add(Ui.Text(s.T("devices.phones"), "BodyStrongTextBlockStyle", true));

        if (d.Devices.Count > 0)
        {
            var roster = new StackPanel();
            foreach (var device in d.Devices)
                roster.Children.Add(Row(device));
            Body.Children.Add(Ui.Card(roster, new Thickness(0)));
        }
        else
        {
            Body.Children.Add(Ui.Secondary(s.T("devices.none"), false, true));
        }

        // Built once; later refreshes leave it in place.
        if (QrSlot.Children.Count == 0)
        {
            // Awaited between the phone card and the PC card, so an early return below also skips
            // the PCs; the newer load's Build draws them.
            var qr = await DownloadQr.Build(false);
            // A newer load has rebuilt the page meanwhile and adds the QR itself.
            if (data != d) return;
            QrSlot.Children.Add(qr);
        }

        if (d.Stations.Count > 0)
        {
            var heading = Ui.Text(s.T("devices.pcs"), "BodyStrongTextBlockStyle", true);
            heading.Margin = new Thickness(0, 12, 0, 0);
            Body.Children.Add(heading);

            var list = new StackPanel();
            foreach (var station in d.Stations)
                list.Children.Add(Line("\uE770", station.Name, Seen(station.SeenAt), null));
            Body.Children.Add(Ui.Card(list, new Thickness(0)));
        }

    }

    /// <summary>A phone with its name, model and last activity, and a menu of what can be done
    /// about it; a phone already signed out has no sign-out entry.</summary>
    private Grid Row(ShopDevice device)
    {
        var s = AppState.S;
        // A signed-out phone shows that state instead of its last activity.
        var supporting = device.SignedOutAt is not null
            ? s.T("devices.signedOut")
            : Seen(device.SeenAt);

        var more = new Button
        {
            Content = Ui.Icon("\uE712", 14),
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        ToolTipService.SetToolTip(more, s.T("native.vehicle.more"));
        AutomationProperties.SetName(more, s.T("native.vehicle.more"));

        var menu = new MenuFlyout();

        var rename = new MenuFlyoutItem { Text = s.T("devices.rename"), Icon = new FontIcon { Glyph = "\uE70F" } };
        rename.Click += async (_, _) => await Rename(device);
        menu.Items.Add(rename);

        if (device.SignedOutAt is null)
        {
            var signOut = new MenuFlyoutItem { Text = s.T("devices.signOut"), Icon = new FontIcon { Glyph = "\uF3B1" } };
            signOut.Click += async (_, _) =>
            {
                // The dialog title joins the action name and the phone's alias; the action only
                // runs when the user confirms.
                if (await Ui.Confirm(s.T("devices.signOut") + ": " + device.Alias, s.T("devices.signOutConfirm"), s.T("devices.signOut")))
                    await Act(() => AppState.Data.SignOutDevice(device.Id));
            };
            menu.Items.Add(signOut);
        }

        var remove = new MenuFlyoutItem
        {
            Text = s.T("devices.remove"),
            Icon = new FontIcon { Glyph = "\uE74D" },
            Foreground = Ui.Brush("SystemFillColorCriticalBrush"),
        };
        remove.Click += async (_, _) =>
        {
            if (await Ui.Confirm(s.T("devices.remove") + ": " + device.Alias, s.T("devices.removeConfirm"), s.T("devices.remove")))
                await Act(() => AppState.Data.RemoveDevice(device.Id));
        };
        menu.Items.Add(remove);

        more.Flyout = menu;

        // With no model the platform stands in, e.g. Platform "ios" gives "iOS, " followed by the
        // status, and any other platform gives "Android".
        return Line(
            "\uE8EA", device.Alias, string.Join(", ", device.Model ?? (device.Platform == "ios" ? "iOS" : "Android"), supporting),
            more);
    }

    /// <summary>
    /// Three columns: icon at its own width, text filling the rest, and the optional trailing
    /// control at its own width.
    /// </summary>
    private static Grid Line(string glyph, string title, string supporting, FrameworkElement? trailing)
    {
        var row = new Grid
        {
            // A hairline under each row separates it from the next.
            Padding = new Thickness(18, 10, 12, 10),
            ColumnSpacing = 14,
            BorderBrush = Ui.Brush("DividerStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = Ui.Icon(glyph, 18);
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, "BodyTextBlockStyle", true));
        text.Children.Add(Ui.Secondary(supporting, true, true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (trailing is not null)
        {
            Grid.SetColumn(trailing, 2);
            row.Children.Add(trailing);
        }

        return row;
    }

    private async Task Rename(ShopDevice device)
    {
        var s = AppState.S;
        var box = Ui.Box(s.T("devices.alias"), device.Alias, 60);
        var error = Ui.HiddenError();

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(box);
        body.Children.Add(error);

        var dialog = Ui.Dialog(s.T("devices.rename"), body, s.T("workshop.save"), s.T("workshop.cancel"), null, 400);
        // Save is enabled only for a non-blank alias; it is set once here and again on every edit.
        dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;

        // On save the new alias is sent and the page reloads visibly.
        Ui.OnPrimary(dialog, error, async () =>
        {
            await AppState.Data.RenameDevice(device.Id, box.Text);
            await Load();
        });

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Runs a device action and then a visible reload; a failure in the action opens the banner
    /// instead of reloading.
    /// </summary>
    private async Task Act(System.Func<Task> work)
    {
        try
        {
            await work();
            await Load();
        }
        catch (System.Exception ex)
        {
            Log.Write("devices: " + ex.Message);
            Error.Message = AppState.T(ErrorKeys.Of(ex));
            Error.IsOpen = true;
        }
    }
}
