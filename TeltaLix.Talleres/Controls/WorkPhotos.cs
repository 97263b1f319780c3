/*
 * Turns a picked image file into two JPEG byte arrays, a capped full-size copy and a narrower
 * thumbnail, and turns stored bytes back into displayable images. Encode decodes the file once and
 * calls Jpeg twice with different scale and quality, while Image and Turned both read stored bytes
 * through the rewound stream that Stream builds.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace TeltaLix.Talleres.Controls;

/// <summary>
/// Work photo helpers: encodes a picked image as full-size and thumbnail JPEGs and renders stored bytes.
/// </summary>
public static class WorkPhotos
{
    public static async Task<(byte[] Full, byte[] Thumb)> Encode(StorageFile file)
    {
        using var source = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(source);
        double w = decoder.OrientedPixelWidth, h = decoder.OrientedPixelHeight;
        // The scale shrinks the longer oriented side to 2048 but never enlarges: a 4000×3000 photo
        // gives 0.512, so 2048×1536, while a 1000×800 one keeps scale 1.
        var full = await Jpeg(decoder, Math.Min(1, 2048 / Math.Max(w, h)), 0.82);
        // The thumbnail caps width only, so 4000×3000 gives 640/4000 = 0.16, hence 640×480.
        var thumb = await Jpeg(decoder, Math.Min(1, 640 / w), 0.80);
        return (full, thumb);
    }

    public static async Task<byte[]> Jpeg(BitmapDecoder decoder, double scale, double quality)
    {
        // One scale factor is applied to both pixel sides, keeping the aspect ratio, and the Max
        // of 1 stops a tiny image rounding to zero pixels.
        using var soft = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
                InterpolationMode = BitmapInterpolationMode.Fant
            },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        using var target = new InMemoryRandomAccessStream();
        var props = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) } };
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, target, props);
        encoder.SetSoftwareBitmap(soft);
        await encoder.FlushAsync();
        var bytes = new byte[target.Size];
        // Flushing leaves the position at the end, so it is rewound before the whole stream is
        // read into the array.
        target.Seek(0);
        using var reader = new DataReader(target);
        await reader.LoadAsync((uint)target.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }

    public static async Task<InMemoryRandomAccessStream> Stream(byte[] bytes)
    {
        var target = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(target))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync();
            // Detaching stops the writer's disposal from closing the stream that is handed back.
            writer.DetachStream();
        }
        target.Seek(0);
        return target;
    }

    public static async Task<BitmapImage> Image(byte[] bytes)
    {
        // The stream is disposed only after SetSourceAsync has finished reading it.
        using var stream = await Stream(bytes);
        var image = new BitmapImage();
        await image.SetSourceAsync(stream);
        return image;
    }

    /// <summary>Renders with the quarter-turn applied.</summary>
    public static async Task<ImageSource> Turned(byte[] bytes, int quarters)
    {
        // Negative counts are normalized too, so -1 gives 3, a 270-degree clockwise turn, and 5
        // gives 1.
        int turns = ((quarters % 4) + 4) % 4;
        if (turns == 0) return await Image(bytes);
        using var stream = await Stream(bytes);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var transform = new BitmapTransform { Rotation = turns == 1 ? BitmapRotation.Clockwise90Degrees : turns == 2 ? BitmapRotation.Clockwise180Degrees : BitmapRotation.Clockwise270Degrees };
        // Premultiplied BGRA8 is the format SoftwareBitmapSource accepts.
        using var soft = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        var source = new SoftwareBitmapSource();
        await source.SetBitmapAsync(soft);
        return source;
    }
}
