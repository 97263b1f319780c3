/*
 * Builds the workshop settings screen from AppState.Shop by clearing and refilling Body on every
 * navigation and after each edit that reports a change. Cards open ShopDialogs editors. When an
 * editor returns true, Reload refreshes the shops through MainWindow, rebuilds the shell header
 * and runs Build again. Insurer names fill in after the page is drawn. The theme choice is saved
 * and applied at once. The logo picker reads, checks, shrinks and uploads a local image, and any
 * failure is logged and shown in a dialog.
 */
using CommunityToolkit.WinUI.Controls;
using TeltaLix.Talleres.Controls;
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TeltaLix.Talleres.Views {
  /// The workshop's identity and configuration, one card per field.
  public sealed partial class SettingsPage : Page {
    /// <summary>
    /// Named arguments travel as (name, value) tuples, for example ("open", slot.Open), and are
    /// forwarded unchanged to AppState.T.
    /// </summary>
    static string T(string key, params (string, object)[] args) => AppState.T(key, args);

    public SettingsPage() { InitializeComponent(); }

    /// <summary>
    /// Rebuilding on each navigation makes the page show shop data that changed while it was away.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => Build();

    void Build() {
      Strings s = AppState.S;
      Shop shop = AppState.Shop;
      // Clearing first lets Reload call Build again without duplicating every card.
      Body.Children.Clear();

      Border logo = new() {
        Width = 48, Height = 48, CornerRadius = new CornerRadius(8),
        Background = Ui.Brush("ControlFillColorSecondaryBrush"),
        BorderBrush = Ui.Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1)
      };
      // When the data layer gives no URL for LogoPath, the shop's initials are centred in the
      // 48×48 frame instead.
      string? logoUrl = AppState.Data.LogoUrl(shop.LogoPath);
      if (logoUrl is not null) {
        Image logoImage = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        logo.Child = logoImage;
        LogoImage.Show(logoImage, logoUrl);
      }
      else {
        TextBlock initials = Ui.Text(shop.Initials, "SubtitleTextBlockStyle");
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        logo.Child = initials;
      }
      // The label depends on whether LogoPath is set, not on whether a URL was resolved.
      Button change = new() { Content = T(shop.LogoPath is null ? "workshop.logo.add" : "workshop.logo.change") };
      // PickLogo catches and reports its own exceptions, so this handler needs none.
      change.Click += async (_, _) => await PickLogo();
      Body.Children.Add(new SettingsCard {
        Header = T("workshop.logo.title"), Description = shop.Name, Content = Pair(logo, change)
      });

      Section(T("workshop.home.details"));
      // All five detail cards open the same Details dialog, and any of them reloads the page when
      // it returns true.
      Card(T("workshop.field.name"), shop.Name, "\uE719", () => ShopDialogs.Details(shop));
      // A null phone list joins to an empty string, which Card then shows as the "common.empty"
      // text.
      Card(T("workshop.field.phone"), string.Join(", ", (shop.Phones ?? new List<Phone>()).Select(p => Rules.FormatPhone(p.E164))),
        "\uE717", () => ShopDialogs.Details(shop));
      Card(T("workshop.field.email"), shop.Email ?? "", "\uE715", () => ShopDialogs.Details(shop));
      Card(T("workshop.field.address"), shop.Place, "\uE707", () => ShopDialogs.Details(shop));
      // Each service id becomes part of a translation key, so an id "x" is shown as
      // T("workshop.service.x").
      Card(T("workshop.field.services"), string.Join(", ", (shop.Services ?? new List<string>()).Select(x => T("workshop.service." + x))),
        "\uE90F", () => ShopDialogs.Details(shop));

      Section(T("workshop.hours.title"));
      SettingsExpander hours = new() {
        Header = T("workshop.hours.title"), Description = T("workshop.hours.footer"),
        HeaderIcon = new FontIcon { Glyph = "\uE823" }, IsExpanded = true
      };
      Button editHours = new() { Content = T("workshop.edit") };
      // Hours are edited from the expander's button, and the rows below are display only.
      editHours.Click += async (_, _) => { if (await ShopDialogs.Hours(shop)) await Reload(); };
      hours.Content = editHours;
      // Days 1 to 7 each take the first OpeningHours entry with that Day. If the list holds only
      // day 1, rows 2 to 7 read "closed" in the secondary style, as do all rows when OpeningHours
      // is null.
      for (int day = 1; day <= 7; day++) {
        OpeningDay? slot = shop.OpeningHours?.FirstOrDefault(x => x.Day == day);
        TextBlock time = Ui.Text(
          slot is null ? T("workshop.hours.closed") : T("workshop.hours.range", ("open", slot.Open), ("close", slot.Close)),
          slot is null ? "SecondaryTextStyle" : "BodyTextBlockStyle");
        hours.Items.Add(new SettingsCard { Header = s.Weekday(day), Content = time });
      }
      Body.Children.Add(hours);

      Section(T("workshop.place.title"));
      Card(T("workshop.place.maps"), shop.MapsUrl ?? "", "\uE909", () => ShopDialogs.Place(shop), T("workshop.place.footer"));
      string? maps = shop.MapsUrl;
      // The "open in maps" card is added only when a URL exists, and its handler uses the local
      // copy captured here.
      if (!string.IsNullOrEmpty(maps)) {
        SettingsCard go = new() {
          Header = T("workshop.place.open"), HeaderIcon = new FontIcon { Glyph = "\uE774" },
          IsClickEnabled = true, ActionIcon = new FontIcon { Glyph = "\uE8A7" }
        };
        go.Click += (_, _) => AppState.Open(maps);
        Body.Children.Add(go);
      }

      Section(T("workshop.colors.title"));
      ColourCard(T("workshop.colors.accent"), shop.AccentColor, false);
      ColourCard(T("workshop.colors.accent2"), shop.Accent2Color, true);

      Section(T("workshop.brands.title"));
      (List<string> brands, bool others) = Rules.BrandsOf(shop);
      // No brands gives the "all" text. Otherwise the others flag picks the key, so ["A","B"] with
      // others true gives officialAndOthers with "A, B".
      string brandsText = brands.Count == 0 ? T("workshop.brands.all")
        : others ? T("workshop.brands.officialAndOthers", ("brands", string.Join(", ", brands)))
        : T("workshop.brands.officialOnly", ("brands", string.Join(", ", brands)));
      Card(T("workshop.brands.official"), brandsText, "\uE804", () => ShopDialogs.Brands(shop));
      Section(T("workshop.insurers.heading"));
      // The card starts with an empty value, so it shows "common.empty" until FillInsurers sets
      // its Description.
      SettingsCard insurers = Card(T("workshop.insurers.title"), "", "\uE8D7", () => ShopDialogs.Insurers(shop));
      // The task is not awaited, so Build finishes first. FillInsurers logs its own lookup errors.
      _ = FillInsurers(insurers, shop);

      Section(T("workshop.prefs.title"));
      ComboBox theme = new() { ItemsSource = new[] { T("workshop.prefs.system"), T("workshop.prefs.light"), T("workshop.prefs.dark") },
        SelectedIndex = AppState.Prefs.Theme switch { "light" => 1, "dark" => 2, _ => 0 }, MinWidth = 200 };
      theme.SelectionChanged += (_, _) => {
        // This is the reverse mapping. The preference is saved before it is applied to the main
        // window.
        AppState.Prefs.Theme = theme.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
        AppState.Prefs.Save();
        MainWindow.Current.ApplyTheme(AppState.Prefs.Theme);
      };
      Body.Children.Add(new SettingsCard { Header = T("workshop.prefs.theme"), HeaderIcon = new FontIcon { Glyph = "\uE790" }, Content = theme });
      Body.Children.Add(new SettingsCard { Header = T("workshop.prefs.language"), HeaderIcon = new FontIcon { Glyph = "\uE775" },
        Content = Ui.Text(T("workshop.prefs.system"), "SecondaryTextStyle") });

      Section(T("workshop.home.account"));
      Body.Children.Add(new SettingsCard {
        Header = AppState.Auth.Email ?? "", HeaderIcon = new FontIcon { Glyph = "\uE77B" }
      });
      // Passing reload false keeps a successful password change from rebuilding the page, since
      // shop data is untouched.
      Card(T("workshop.password.title"), T("workshop.password.lead"), "\uE72E", () => ShopDialogs.Password(), reload: false);
      Button signOut = new() { Content = T("workshop.signOut") };
      signOut.Click += async (_, _) => await AppState.Auth.SignOut();
      Body.Children.Add(new SettingsCard { Header = T("workshop.signOut"), HeaderIcon = new FontIcon { Glyph = "\uF3B1" }, Content = signOut });

      TextBlock version = Ui.Secondary("TeltaLix Talleres " + BuildConfig.Version, true, true);
      version.Margin = new Thickness(2, 24, 0, 0);
      Body.Children.Add(version);
    }

    static StackPanel Pair(UIElement a, UIElement b) => new() { Orientation = Orientation.Horizontal, Spacing = 16, Children = { a, b } };

    void Section(string title) => Body.Children.Add(new TextBlock { Text = title, Style = Ui.Style("SectionTitleStyle") });

    /// <summary>
    /// Card appends itself to Body in call order, with its optional footer note directly after it.
    /// It returns the card so the caller can update it later. A click reloads only when the editor
    /// returns true and reload is set.
    /// </summary>
    SettingsCard Card(string header, string value, string glyph, Func<Task<bool>> edit, string? footer = null, bool reload = true) {
      SettingsCard card = new() {
        Header = header, Description = value.Length == 0 ? T("common.empty") : value,
        HeaderIcon = new FontIcon { Glyph = glyph }, IsClickEnabled = true
      };
      card.Click += async (_, _) => { if (await edit() && reload) await Reload(); };
      Body.Children.Add(card);
      if (footer is not null) {
        TextBlock note = Ui.Secondary(footer, true, true);
        note.Margin = new Thickness(2, 4, 0, 4);
        Body.Children.Add(note);
      }
      return card;
    }

    /// <summary>
    /// The hex is read as "#RRGGBB". For "#1A2B3C", offsets 1, 3 and 5 give red 26, green 43 and
    /// blue 60 at full alpha. A null hex gives a transparent swatch and the "none" text.
    /// </summary>
    void ColourCard(string header, string? hex, bool second) {
      Border swatch = new() {
        Width = 24, Height = 24, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
        BorderBrush = Ui.Brush("ControlStrongStrokeColorDefaultBrush"),
        Background = hex is null ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent)
          : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF,
              Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16)))
      };
      SettingsCard card = new() {
        Header = header, Description = hex ?? T("workshop.colors.none"),
        HeaderIcon = new FontIcon { Glyph = "\uE771" }, IsClickEnabled = true, Content = swatch
      };
      // The shop is read from AppState when the card is clicked, not captured when the page is
      // built.
      card.Click += async (_, _) => { if (await ShopDialogs.Colour(AppState.Shop, second)) await Reload(); };
      Body.Children.Add(card);
    }

    /// <summary>
    /// A null id list leaves the description as "common.empty", and an empty list shows "none". Any
    /// exception from the lookup, including ToDictionary's on a repeated catalogue id, is logged
    /// and leaves the description unchanged.
    /// </summary>
    static async Task FillInsurers(SettingsCard card, Shop shop) {
      if (shop.InsurerIds is null) return;
      if (shop.InsurerIds.Count == 0) { card.Description = T("workshop.insurers.none"); return; }
      try {
        // The catalogue's name, not its id. An id with no catalogue row is
        // shown as-is rather than hidden.
        List<InsurerOption> all = await AppState.Data.Insurers();
        Dictionary<string, string> names = all.ToDictionary(i => i.Id, i => i.Brand);
        card.Description = string.Join(", ", shop.InsurerIds.Select(id => names.TryGetValue(id, out var n) ? n : id));
      } catch (Exception e) {
        Log.Write("insurers: " + e.Message);
      }
    }

    async Task Reload() {
      // A failed shop refresh is only logged, and the page still rebuilds from whatever AppState
      // holds.
      try { await MainWindow.Current.ReloadShops(); } catch (Exception e) { Log.Write("reload: " + e.Message); }
      ShellPage.Current?.BuildHeader();
      Build();
    }

    /// Reads the picked file, shrinks it, and uploads it as the shop's logo.
    async Task PickLogo() {
      try {
        FileOpenPicker picker = new() {
          SuggestedStartLocation = PickerLocationId.PicturesLibrary, ViewMode = PickerViewMode.Thumbnail
        };
        foreach (string ext in new[] { ".png", ".jpg", ".jpeg", ".webp" }) picker.FileTypeFilter.Add(ext);
        // In a WinUI desktop app, the picker must be tied to the main window's handle before it is
        // shown.
        InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(MainWindow.Current));
        Windows.Storage.StorageFile? file = await picker.PickSingleFileAsync();
        if (file is null) return;
        // Any extension other than .png or .webp is sent as JPEG.
        string mime = Path.GetExtension(file.Path).ToLowerInvariant() switch { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
        byte[] raw = await File.ReadAllBytesAsync(file.Path);
        // The 1,048,576-byte (1 MiB) limit applies to the file as read, before shrinking. The
        // exception goes to the catch below.
        if (raw.Length > 1_048_576) throw new InvalidOperationException("workshop.logo.size");
        (byte[] bytes, string sent) = await LogoImage.Shrink(raw, mime);
        await AppState.Data.UploadLogo(AppState.Shop, bytes, sent);
        await Reload();
      } catch (Exception e) {
        Log.Write("logo: " + e.Message);
        // The error text is the translation of the key ErrorKeys derives from the exception.
        await Ui.Dialog(T("workshop.logo.title"), Ui.Text(T(ErrorKeys.Of(e)), "BodyTextBlockStyle", true), null, T("native.web.close"), null, 400).ShowAsync();
      }
    }
  }
}
