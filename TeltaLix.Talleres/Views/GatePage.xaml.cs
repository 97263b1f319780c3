/*
 * Shows a gate screen explaining why the workshop cannot be used yet, with actions to retry, sign
 * out or open the web version. Navigation passes a GateArgs whose kind picks the heading and body
 * text. For the Link kind, each pending membership is listed as a fixed, non-closable InfoBar.
 * Retry hands control back to the main window's routing.
 */
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

public enum GateKind { Offline, NotAuthorized, NotFound, Link, Setup };
public sealed record GateArgs(GateKind Kind, List<Membership> Pending, Membership? Membership);

/// Acceso condicionado: modo offline, pendientes de vincular y taller por configurar.
public sealed partial class GatePage : Page
{
    /// <summary>
    /// Fallback used when navigation brings no GateArgs: offline kind with an empty pending list.
    /// </summary>
    private GateArgs args = new(GateKind.Offline, new(), null);

    public GatePage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any parameter that is not a GateArgs keeps the previous args instead of failing.
        args = e.Parameter as GateArgs ?? args; var s = AppState.S;
        Account.Text = AppState.Auth.Email ?? "";
        // Cleared on every visit so that returning to this page does not stack duplicate InfoBars.
        Pending.Children.Clear();
        switch (args.Kind)
        {
            case GateKind.Link:
                Heading.Text = s.T("windows.gate.link.title");
                Body.Text = s.T("windows.gate.link.body");
                foreach (var m in args.Pending) Pending.Children.Add(new InfoBar
                {
                    Severity = InfoBarSeverity.Informational, IsOpen = true, IsClosable = false,
                    Title = s.T("workshop.pending.title"),
                    Message = s.T("workshop.pending.body", ("name", m.Shop?.Name)),
                });
                break;
            case GateKind.Setup:
                Heading.Text = s.T("windows.gate.setup.title", ("name", args.Membership?.Shop?.Name));
                Body.Text = s.T("windows.gate.setup.body");
                break;
            // Offline, NotAuthorized and NotFound all land here, showing the offline message and
            // hiding the web button.
            default:
                Heading.Text = s.T("workshop.title");
                Body.Text = s.T("workshop.error.offline");
                OpenWeb.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void OnOpenWeb(object sender, RoutedEventArgs e) => AppState.Open(AppState.Web("/taller"));
    /// <summary>
    /// Routing runs again and may navigate back to this page with new args.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e) => await MainWindow.Current.Route();
    private async void OnSignOut(object sender, RoutedEventArgs e) => await AppState.Auth.SignOut();
}
