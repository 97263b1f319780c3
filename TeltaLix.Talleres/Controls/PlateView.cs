/*
 * MakeLogos builds a brand-to-logo-URL dictionary from AppState.Data.Brands the first time it is
 * asked, and reuses it afterwards. PlateView draws a plate as a white bordered box with a blue
 * strip above the grouped characters, plus a small logo box. Setting Plate reruns Update. Setting
 * Make runs UpdateLogo, which awaits the map, ignores a result if Make changed meanwhile, sets the
 * logo and then calls Update. The whole control collapses when neither the plate nor the logo is
 * visible.
 */
using TeltaLix.Talleres.Core;
using Microsoft.UI.Text; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Automation; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media; using Uri = System.Uri;

namespace TeltaLix.Talleres.Controls;

// Brand → logo URL map, loaded once per session.
public static class MakeLogos {
    /// <summary>
    /// Keeping the Task rather than the dictionary lets callers that arrive during the first load
    /// await that same load.
    /// </summary>
    private static Task<Dictionary<string, string>>? map;   // brand → logo URL, for the whole session

    public static async Task<string?> UrlFor(string? make) {
        if (string.IsNullOrWhiteSpace(make)) return null;
        map ??= Load();
        // The make is normalised by Rules.MakeName, and keys are upper-cased on both sides, so the
        // lookup ignores case.
        try { return (await map).TryGetValue(Rules.MakeName(make).ToUpperInvariant(), out string? url) ? url : null; }
        catch { map = null; return null; }   // no connection: retry next time instead of caching the failure
    }

    private static async Task<Dictionary<string, string>> Load() {
        List<BrandOption> brands = await AppState.Data.Brands();
        Dictionary<string, string> urls = new Dictionary<string, string>();
        // Brands without a LogoUrl are skipped. TryAdd keeps the first URL when two brands differ
        // only in case.
        foreach (BrandOption brand in brands) if (brand.LogoUrl is string url) urls.TryAdd(brand.Brand.ToUpperInvariant(), url);
        return urls;
    }
}

// A licence plate with a blue band above the number, and the make's logo beside it.
public sealed class PlateView : UserControl {
    public static readonly DependencyProperty PlateProperty = DependencyProperty.Register(nameof(Plate), typeof(string), typeof(PlateView),
        new PropertyMetadata(null, (DependencyObject d, DependencyPropertyChangedEventArgs _) => ((PlateView)d).Update()));

    public static readonly DependencyProperty MakeProperty = DependencyProperty.Register(nameof(Make), typeof(string), typeof(PlateView),
        new PropertyMetadata(null, (DependencyObject d, DependencyPropertyChangedEventArgs _) => ((PlateView)d).UpdateLogo()));

    public string? Plate { get => (string?)GetValue(PlateProperty); set => SetValue(PlateProperty, value); }
    public string? Make { get => (string?)GetValue(MakeProperty); set => SetValue(MakeProperty, value); }

    private readonly TextBlock text;
    private readonly Border plate;
    private readonly Image logoImage;
    private readonly Border logo;

    public PlateView() {
        text = new TextBlock {
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
            CharacterSpacing = 20, Margin = new Thickness(2, 0, 2, 1), HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        logoImage = new Image { Width = 16, Height = 16, Stretch = Stretch.Uniform };
        // Row 0 is a fixed 4-pixel band and row 1 sizes to the text.
        Grid artwork = new Grid { RowDefinitions = { new RowDefinition { Height = new GridLength(4) }, new RowDefinition { Height = GridLength.Auto } } };
        // This Border has no Grid.Row, so it fills row 0 and forms the blue band.
        artwork.Children.Add(new Border { Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0x1f, 0x4e, 0xa8)) });
        Grid.SetRow(text, 1); artwork.Children.Add(text);
        // The fixed width of 86 with no wrapping keeps every plate the same size; long text is not
        // reflowed.
        plate = new Border {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0x26, 0x26, 0x26)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Child = artwork,
            VerticalAlignment = VerticalAlignment.Center, Width = 86
        };
        // The logo box starts collapsed and only appears once UpdateLogo finds a URL.
        logo = new Border {
            Width = 20, Height = 20, Padding = new Thickness(2), CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            Child = logoImage,
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
        };
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(plate); row.Children.Add(logo);
        Content = row; VerticalAlignment = VerticalAlignment.Center; IsTabStop = false;
        // Running Update here collapses a freshly created control that has no Plate, since the
        // logo is collapsed too.
        Update();
    }
    private void Update() {
        string? p = Plate;
        plate.Visibility = string.IsNullOrWhiteSpace(p) ? Visibility.Collapsed : Visibility.Visible;
        // Example: a known make with an empty Plate hides the plate but shows the logo, so the
        // control stays visible.
        Visibility = plate.Visibility == Visibility.Visible || logo.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        // The groups from Rules.PlateGroups are joined with two spaces; groups "1234" and "ABC"
        // give "1234  ABC".
        text.Text = string.IsNullOrWhiteSpace(p) ? "" : string.Join("  ", Rules.PlateGroups(p));
        // The screen-reader name uses the formatted text, and is empty when there is no plate.
        AutomationProperties.SetName(this, text.Text);
    }
    /// <summary>
    /// Errors from the catalog load are caught inside UrlFor, and a null or blank make returns
    /// null, which clears and collapses the logo.
    /// </summary>
    private async void UpdateLogo() {
        string? make = Make;
        string? url = await MakeLogos.UrlFor(make);
        // Results are dropped if Make changed during the await, so a slow earlier lookup cannot
        // overwrite a newer logo.
        if (make != Make) return;                  // the vehicle changed while the catalog was loading
        logoImage.Source = url == null ? null
            : url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? new SvgImageSource(new Uri(url)) : new BitmapImage(new Uri(url));
        logo.Visibility = url == null ? Visibility.Collapsed : Visibility.Visible;
        // Logo visibility has changed, so Update recomputes the control's own visibility.
        Update();
    }
}
