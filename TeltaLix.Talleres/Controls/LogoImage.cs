/*
 * Two separate helpers for shop logos. Shrink decodes an image with Windows imaging, scales it so
 * its longest edge is at most Side, and re-encodes it. Show fills an Image from a disk cache named
 * by a SHA-1 hash of the URL, and downloads and stores the bytes on a miss. Errors in Show are
 * logged, and the Image keeps whatever source it had.
 */
using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media.Imaging;
using System.Net; using System.Security.Cryptography; using System.Text;
using Windows.Foundation; using Windows.Graphics.Imaging; using Windows.Storage.Streams;
namespace TeltaLix.Talleres.Controls;

// Shop logos are downloaded once and kept on disk so they show without internet later; a new logo is shrunk here too.
public static class LogoImage {
    /// <summary>
    /// One HttpClient is shared by every Show call.
    /// </summary>
    private static readonly System.Net.Http.HttpClient http = new();
    public const int Side = 512;   // largest edge of a resized logo; bounds the per-image disk cost

    // Resizes a logo so its longest edge is at most Side pixels. JPEG stays JPEG, anything else is written
    // as PNG; small PNG and JPEG logos pass through unchanged.
    public static async Task<(byte[] Data, string Type)> Shrink(byte[] data, string type) {
        using InMemoryRandomAccessStream input = await WorkPhotos.Stream(data);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);
        // Oriented sizes follow the EXIF rotation, so the longest-edge test uses the edges as
        // displayed.
        double w = decoder.OrientedPixelWidth, h = decoder.OrientedPixelHeight;
        // Every type except JPEG, including unknown ones, is re-encoded as PNG so that alpha is
        // kept.
        bool png = type != "image/jpeg";
        // Pass-through needs both conditions; a 300×200 GIF is still converted to PNG.
        if (Math.Max(w, h) <= Side && (type == "image/png" || type == "image/jpeg")) return (data, type);
        // The scale is capped at 1, so images are converted but never enlarged. Example: 1000×3000
        // gives 512/3000 ≈ 0.171, which yields 171×512. Math.Max(1, …) keeps thin images at least
        // one pixel wide: 5000×2 scales to 512×0.2, which rounds to 0 and becomes 1.
        double scale = Math.Min(1, Side / Math.Max(w, h));
        BitmapTransform transform = new BitmapTransform {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant
        };
        // Straight alpha keeps PNG transparency; the JPEG path ignores alpha. Pixels are
        // colour-managed to sRGB.
        SoftwareBitmap resized = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,
            png ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        using (resized) {
            using InMemoryRandomAccessStream output = new InMemoryRandomAccessStream();
            BitmapEncoder encoder = png
                ? await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output)
                : await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output,
                    new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(0.9, PropertyType.Single) });
            encoder.SetSoftwareBitmap(resized);
            await encoder.FlushAsync();
            // The encoder leaves the stream position at the end, so it is sought back to 0 before
            // the bytes are read out.
            byte[] bytes = new byte[output.Size]; output.Seek(0);
            using DataReader reader = new DataReader(output);
            await reader.LoadAsync((uint)output.Size); reader.ReadBytes(bytes);
            return (bytes, png ? "image/png" : "image/jpeg");
        }
    }

    public static async Task Show(Image image, string url) {
        try {
            string dir = Path.Combine(AppState.DataFolder, "logos");
            // The hex hash gives a fixed-length name that is valid on disk for any URL. A file
            // that already exists is reused, and nothing here refreshes it, so changed content
            // under the same URL keeps showing the old bytes.
            string file = Path.Combine(dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".img");
            byte[]? cached = null;
            // A read IOException counts as a miss and leads to a fresh download. Other exceptions
            // reach the outer catch.
            try { if (File.Exists(file)) cached = await File.ReadAllBytesAsync(file); } catch (System.IO.IOException) { }
            if (cached == null) {
                cached = await http.GetByteArrayAsync(url);
                // A failed cache write is only logged; the downloaded bytes are still shown.
                try { Directory.CreateDirectory(dir); await File.WriteAllBytesAsync(file, cached); }
                catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { Log.Write("logo cache: " + e.Message); }
            }
            image.Source = await WorkPhotos.Image(cached);
        } catch (Exception e) { Log.Write("logo: " + e.Message); }
    }
}
