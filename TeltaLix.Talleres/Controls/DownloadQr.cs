/*
 * Builds a left-aligned "download the app" panel: an optional notice, a title, a QR code for Link,
 * a hint and a clickable link. QRCoder renders the code as PNG bytes, which WorkPhotos.Image turns
 * into an image source, so callers must await Build before adding the panel.
 */
using TeltaLix.Talleres.Core;
using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using Microsoft.UI.Xaml.Media.Imaging; using QRCoder;
using Windows.Storage.Streams; using Windows.Graphics.Imaging;
namespace TeltaLix.Talleres.Controls;

// Small "Download the app" panel with a scannable QR. PNG bytes come from QRCoder so the app needs no extra WinUI package.
public static class DownloadQr {
    public const string Link = "https://downloads.example/talleres/app";

    /// <summary>
    /// When withNone is true, the "devices.none" message is placed above the title.
    /// </summary>
    public static async Task<StackPanel> Build(bool withNone) {
        Strings s = AppState.S;
        StackPanel panel = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left };
        if (withNone) panel.Children.Add(Ui.Secondary(s.T("devices.none"), false, true));
        panel.Children.Add(Ui.Text(s.T("devices.qrTitle"), style: "SubtitleTextBlockStyle", bold: true));
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(Link, QRCodeGenerator.ECCLevel.M);
        // ECC level M with 8 pixels per module; the 200×200 Image below scales the bitmap to fit,
        // whatever size the code comes out.
        byte[] png = new PngByteQRCode(data).GetGraphic(8);
        Image image = new Image { Width = 200, Height = 200 };
        image.Source = await WorkPhotos.Image(png);
        // The white padded border keeps a light margin around the code whatever the surrounding
        // background is.
        panel.Children.Add(new Border {
            Child = image, Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            Padding = new Thickness(8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Left
        });
        TextBlock hint = Ui.Secondary(s.T("devices.qr"), false, true);
        hint.MaxWidth = 420;
        panel.Children.Add(hint);
        HyperlinkButton link = new HyperlinkButton { Content = Link.Replace("https://", ""), Padding = new Thickness(0) };
        link.Click += (_, _) => AppState.Open(Link);
        panel.Children.Add(link);
        return panel;
    }
}
