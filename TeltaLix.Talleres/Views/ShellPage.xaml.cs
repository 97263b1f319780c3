/*
 * Hosts a persistent side navigation menu beside a content frame whose pages it switches between.
 * On arrival it builds the shop header and maps the incoming string parameter to a start page.
 * Menu clicks, the back button and the public Go method all navigate that frame, and each
 * navigation syncs the back button and the highlighted menu item through the shared Pages map.
 * With several shops the header becomes a picker: choosing one saves the preference and hands
 * routing back to the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace TeltaLix.Talleres.Views;

/// <summary>Vista raíz: NavigationView izquierda persistente + Frame contenido.</summary>
public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Set by the constructor, so it points to the most recently created shell; it is null until
    /// one exists.
    /// </summary>
    public static ShellPage Current { get; private set; } = null!;

    public ShellPage()
    {
        InitializeComponent();
        Current = this;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        BuildHeader();
        // Unknown or null parameters fall to HomePage; some keys forward themselves as the page
        // parameter, e.g. "newclient" reaches ClientsPage as "newclient".
        switch (e.Parameter as string)
        {
            case "agenda" or "gantt" or "book" or "appointment": Go(typeof(AgendaPage), e.Parameter as string); break;
            case "clients" or "newclient": Go(typeof(ClientsPage), e.Parameter as string); break;
            case "client": Go(typeof(ClientDetailPage), "demo-shared"); break;
            case "inshop": Go(typeof(InShopPage)); break;
            case "history" or "historico": Go(typeof(HistoryPage), "first"); break;
            case "devices" or "dispositivos": Go(typeof(DevicesPage)); break;
            case "worklog": Go(typeof(WorkLogPage), new WorkLogTarget("demo")); break;
            case "homelists": Go(typeof(HomePage), "lists"); break;
            case "settings": Go(typeof(SettingsPage)); break;
            case "help": Go(typeof(HelpPage)); break;
            default: Go(typeof(HomePage)); break;
        }
    }

    /// <summary>Navegación imperativa (tiles del dashboard, atajos).</summary>
    public void Go(Type page, object? parameter = null)
    {
        // Only a repeat of the current page with no parameter is skipped, so Go(typeof(HomePage),
        // "lists") still navigates while already on HomePage.
        if (ContentFrame.CurrentSourcePageType == page && parameter is null) return;
        ContentFrame.Navigate(page, parameter, new EntranceNavigationTransitionInfo());
    }

    private void OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // The item's Tag must be a string key present in Pages; any other item does nothing.
        if (args.InvokedItemContainer is FrameworkElement { Tag: string key } && Pages.TryGetValue(key, out var type))
        {
            ContentFrame.Navigate(type, null, args.RecommendedNavigationTransitionInfo);
            // Each menu choice starts a fresh one-level history, so back only returns to pages
            // reached afterwards from this root.
            ContentFrame.BackStack.Clear();   // un nivel: back = página raíz
        }
    }

    private void OnBackRequested(NavigationView sender, NavigationViewBackRequestedEventArgs args)
    {
        // Guarded because the frame may have nothing to return to.
        if (ContentFrame.CanGoBack) ContentFrame.GoBack();
    }

    private void OnNavigated(object sender, NavigationEventArgs e)
    {
        Nav.IsBackEnabled = ContentFrame.CanGoBack;
        // Ficha/trabajo resaltan su raíz en la barra: siguen siendo «clientes»/«historial»/«en taller».
        Type? root = e.SourcePageType == typeof(ClientDetailPage) ? typeof(ClientsPage)
                   : e.SourcePageType == typeof(WorkLogPage)
                         ? (ContentFrame.BackStack.LastOrDefault()?.SourcePageType == typeof(HistoryPage) ? typeof(HistoryPage) : typeof(InShopPage))
                         : e.SourcePageType;
        // Reverse lookup from page type to menu key in Pages.
        var key = Pages.FirstOrDefault(p => p.Value == root).Key;
        // Footer items are searched too, since settings and help may live there.
        foreach (var item in Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>())
            if ((string?)item.Tag == key) Nav.SelectedItem = item;
    }

    public void BuildHeader()
    {
        var shop = AppState.Shop;
        var logo = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(6),
            Background = Ui.Brush("ControlFillColorSecondaryBrush"), BorderBrush = Ui.Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1) };
        // A null URL means the shop has no usable logo, so its initials are shown instead.
        var logoUrl = AppState.Data.LogoUrl(shop.LogoPath);   // null → iniciales
        if (logoUrl is not null)
        {
            var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            logo.Child = image;
            LogoImage.Show(image, logoUrl);
        }
        else
        {
            var initials = Ui.Text(shop.Initials, "BodyStrongTextBlockStyle");
            initials.HorizontalAlignment = HorizontalAlignment.Center;
            initials.VerticalAlignment = VerticalAlignment.Center;
            logo.Child = initials;
        }
        var name = Ui.Text(shop.Name, "BodyStrongTextBlockStyle");
        name.VerticalAlignment = VerticalAlignment.Center;
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.Children.Add(logo);
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        // Con un único taller no hay nada que cambiar: cabecera estática.
        ToolTipService.SetToolTip(header, shop.Name);
        // Zero or one shop gives a plain, non-interactive header.
        if (AppState.Shops.Count < 2)
        {
            header.Margin = new Thickness(12, 4, 0, 4);
            ShopHeader.Content = header;
            return;
        }
        // Con varios talleres el mismo bloque se vuelve un selector que abre un menú con los talleres.
        var shops = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        foreach (var m in AppState.Shops)
        {
            // All items share one radio group, and only the shop whose Id matches the current one
            // starts checked.
            var item = new RadioMenuFlyoutItem { Text = m.Shop.Name, GroupName = "shops", IsChecked = m.Shop.Id == shop.Id };
            // Each handler captures its own membership, since a foreach variable is fresh per
            // iteration.
            item.Click += (_, _) => Switch(m);
            shops.Items.Add(item);
        }
        var button = new DropDownButton();
        button.Content = header;
        button.Flyout = shops;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Padding = new Thickness(8, 4, 8, 4);
        button.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);   // fila, no botón
        button.BorderThickness = new Thickness(0);
        ToolTipService.SetToolTip(button, AppState.T("workshop.home.switch"));
        ShopHeader.Content = button;
    }

    private void Switch(Membership m)
    {
        // Picking the shop already active does nothing, avoiding a needless save and reroute.
        if (m.Shop.Id == AppState.Shop.Id) return;   // ya es este
        // The preference is saved before rerouting, so the chosen shop id persists.
        AppState.Prefs.ShopId = m.Shop.Id;
        AppState.Prefs.Save();
        // Route is called with a null parameter.
        MainWindow.Current.Route(null);
    }

    /// <summary>
    /// Maps menu Tag strings to page types; OnItemInvoked reads it forward and OnNavigated reads it
    /// in reverse, so tags must match these keys.
    /// </summary>
    static readonly Dictionary<string, Type> Pages = new()
    {
        ["home"] = typeof(HomePage), ["agenda"] = typeof(AgendaPage), ["clients"] = typeof(ClientsPage),
        ["inshop"] = typeof(InShopPage), ["history"] = typeof(HistoryPage), ["devices"] = typeof(DevicesPage),
        ["settings"] = typeof(SettingsPage), ["help"] = typeof(HelpPage)
    };
}
