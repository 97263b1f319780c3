/*
 * Shows the shop's clients as a searchable list. On navigation and on live-refresh ticks it
 * fetches all clients and the insurer names into fields, then filters them locally on each
 * keystroke. Silent refreshes share the loading flag with normal loads and redraw only when the
 * fetched list's signature changes. Opening a row or creating a client goes to the detail page.
 */
using TeltaLix.Talleres.Core;
using TeltaLix.Talleres.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace TeltaLix.Talleres.Views;

public sealed partial class ClientsPage : Page
{
    public ClientsPage()
    {
        InitializeComponent();
        // Live ticks reload silently, with no spinner reset and no error banner.
        LiveRefresh.Attach(this, () => Load(false, true));
    }
    private bool loading;
    private string? sig;

    // Carpetas: una fila por propietario y debajo sus vehículos. Se trae todo y se filtra aqui.
    private List<ShopClient> clients = new();
    /// <summary>
    /// Maps insurer id to brand for each row. If a later fetch fails, the last good map is kept.
    /// </summary>
    private Dictionary<string, string> insurers = new();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Not awaited. A "newclient" parameter opens the new-client dialog once the first load
        // finishes.
        Load(openNew: e.Parameter as string == "newclient");
    }

    private async Task Load(bool openNew = false, bool silent = false)
    {
        if (silent && loading) return;
        loading = true;
        if (!silent) { Error.IsOpen = false; Spinner.Visibility = Visibility.Visible; }
        try
        {
            // Started before the insurers call and awaited afterwards, so the two requests
            // overlap.
            var list = AppState.Data.ListClients(AppState.Shop.Id);
            try
            {
                var ins = await AppState.Data.Insurers();
                insurers = ins.ToDictionary(i => i.Id, i => i.Brand);
            }
            catch (Exception ex) { Log.Write("insurers: " + ex.Message); }
            var fresh = await list;
            // Updates sig as a side effect. An unchanged list lets a silent tick return early, and
            // the finally block still clears the flag.
            var same = LiveRefresh.Same(ref sig, fresh);
            if (silent && same) return;
            clients = fresh;
            Show();
        }
        catch (Exception ex) { Log.Write("clients: " + ex.Message); if (silent) return; Error.Message = AppState.T(ErrorKeys.Of(ex)); Error.IsOpen = true; }
        finally { loading = false; Spinner.Visibility = Visibility.Collapsed; }

        // Runs after the spinner is hidden, even when a non-silent load failed.
        if (openNew) OnNew(this, new RoutedEventArgs());
    }

    private void Show()
    {
        // Filters the full cached list, so Count reads, for example, 3 of 10.
        var view = clients.Where(c => Rules.ClientMatches(c, Search.Text)).ToList();
        ClientList.ItemsSource = view.Select(c => new ClientRow(c, insurers)).ToList();

        var has = clients.Count > 0;
        TableCard.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        Search.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        Empty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        // Separates a search with no hits from a shop with no clients.
        NoMatch.Visibility = has && view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Count.Text = has ? AppState.T("clients.count", ("n", view.Count), ("total", clients.Count)) : "";
    }

    private void OnSearch(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        Show();
    }

    private void OnOpen(object sender, ItemClickEventArgs e)
    {
        var c = (ClientRow)e.ClickedItem;
        Frame.Navigate(typeof(ClientDetailPage), c.Client.Id);
    }

    private async void OnNew(object sender, RoutedEventArgs e)
    {
        var id = await ClientDialogs.NewClient();
        if (id is not null) Frame.Navigate(typeof(ClientDetailPage), id);
    }

    // Carga por lote en ventana propia. Al cerrar, la lista se recarga para enseñar lo importado.
    private async void OnBatch(object sender, RoutedEventArgs e)
    {
        await IntakeWindow.ShowPage("/taller/clientes/lote", AppState.T("clients.batch.title"), 1040, 900);
        await Load();
    }
}
