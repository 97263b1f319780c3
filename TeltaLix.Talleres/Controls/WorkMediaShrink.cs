/*
 * Shrinks a picked file into compact bytes for upload. KindOf sorts the file by extension, then
 * Video or Audio reads its duration (and picture size), builds an encoding profile and passes it
 * to Transcode. Transcode encodes into a uniquely named temp file, reads it back and deletes it.
 * Clips longer than the per-kind cap are cut from the start, and the reported duration is the
 * shorter of the real length and that cap. Video also grabs a poster frame through a media
 * composition.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace TeltaLix.Talleres.Controls;

/// <summary>
/// Media shrinking: transcodes a video or voice note into a compact MP4/M4A with the
/// Media Foundation encoders built into Windows, and extracts a frame as the video poster.
/// </summary>
public static class WorkMediaShrink
{
    /// <summary>
    /// VideoMaxSide caps the longer picture side; the bitrates are bits per second; the second
    /// counts set the trim point.
    /// </summary>
    const int VideoMaxSide = 1280;
    const uint VideoBitrate = 1200000u;
    const int VideoMaxSeconds = 60;
    const uint AudioBitrate = 64000u;
    const int AudioMaxSeconds = 120;

    /// <summary>
    /// Extensions are compared after lower-casing, so entries must stay lower-case with the leading
    /// dot.
    /// </summary>
    static readonly string[] VideoExts = new[] { ".mp4", ".mov", ".m4v", ".avi", ".wmv", ".mkv" };
    static readonly string[] AudioExts = new[] { ".m4a", ".mp3", ".wav", ".aac", ".wma" };

    /// <summary>
    /// These return the same arrays KindOf reads, so writing into them changes what KindOf accepts.
    /// </summary>
    public static string[] VideoExtensions => VideoExts;
    public static string[] AudioExtensions => AudioExts;

    /// <summary>Maps a picked file onto its media kind ("video" or "audio") by extension;
    /// null when it is neither.</summary>
    public static string? KindOf(StorageFile file)
    {
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        if (VideoExts.Contains(ext)) return "video";
        if (AudioExts.Contains(ext)) return "audio";
        return null;
    }

    static (uint w, uint h) Fit(double width, double height, int max = VideoMaxSide)
    {
        // Scale is capped at 1, so small videos are never upscaled; 1920x1080 gives scale
        // 1280/1920 and a 1280x720 result, and portrait 1080x1920 gives 720x1280.
        var scale = Math.Min(1.0, max / Math.Max(width, height));
        // Each side is rounded to an even number, at least 2; after scaling, 335 becomes 336.
        uint Even(double n) => (uint)Math.Max(2, Math.Round(n * scale / 2) * 2); // H.264 wants even dimensions
        return (Even(width), Even(height));
    }

    /// <summary>Transcodes a video to a downscaled MP4, trimmed to the first minute, and
    /// returns it with a poster frame and its resulting duration.</summary>
    public static async Task<(byte[] Bytes, byte[]? Poster, long DurationMs)> Video(StorageFile file)
    {
        VideoProperties props;
        // Any failure reading properties becomes the non-codec exception.
        try { props = await file.Properties.GetVideoPropertiesAsync(); }
        catch { throw new MediaShrinkException(false); }
        var length = props.Duration;

        double width = props.Width, height = props.Height;
        // Rejects files with no usable picture size or no positive length before any encoding
        // starts.
        if (width <= 0 || height <= 0 || length <= TimeSpan.Zero) throw new MediaShrinkException(false);
        var (w, h) = Fit(width, height, VideoMaxSide);
        MediaEncodingProfile profile;
        try
        {
            // Starts from the HD720p preset, then overrides size and bitrate and sets mono audio
            // at 96 kbps; the first catch passes MediaShrinkException through unchanged.
            profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
            profile.Video.Width = w;
            profile.Video.Height = h;
            profile.Video.Bitrate = VideoBitrate;
            profile.Audio.ChannelCount = 1;
            profile.Audio.Bitrate = 96000;
        }
        catch (MediaShrinkException) { throw; }
        catch { throw new MediaShrinkException(false); }

        var max = TimeSpan.FromSeconds(VideoMaxSeconds);
        // A trim point is passed only when the clip is longer than the cap. A 90 s clip is cut to
        // 60 s and reports 60000 ms; a 45.3 s clip stays whole and reports 45300.
        var bytes = await Transcode(file, profile, "mp4", length > max ? max : null);
        var duration = (long)Math.Round((length < max ? length : max).TotalMilliseconds);
        // The poster is taken after transcoding, using the untrimmed length; errors from Poster
        // are not wrapped.
        return (bytes, await Poster(file, length), duration);
    }

    public static async Task<(byte[] Bytes, long DurationMs)> Audio(StorageFile file)
    {
        TimeSpan length;
        MediaEncodingProfile profile;
        try
        {
            var music = await file.Properties.GetMusicPropertiesAsync();
            length = music.Duration;
            // This throw is caught by the first handler and rethrown as-is, not converted.
            if (length <= TimeSpan.Zero) throw new MediaShrinkException(false);
            profile = MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Medium);
            profile.Audio.ChannelCount = 1;
            profile.Audio.Bitrate = AudioBitrate;
        }
        catch (MediaShrinkException) { throw; }
        catch { throw new MediaShrinkException(false); }
        var max = TimeSpan.FromSeconds(AudioMaxSeconds);
        var bytes = await Transcode(file, profile, "m4a", length > max ? max : null);
        return (bytes, (long)Math.Round((length < max ? length : max).TotalMilliseconds));
    }

    static async Task<byte[]> Transcode(StorageFile source, MediaEncodingProfile profile,
        string ext, TimeSpan? stop)
    {
        // The GUID gives each call its own temp name, so concurrent shrinks don't overwrite each
        // other.
        var temp = Path.Combine(Path.GetTempPath(), $"teltalix-{Guid.NewGuid():N}.{ext}");
        // The finally deletes the temp file on success and failure alike, and swallows delete
        // errors so they don't hide the result or the original exception.
        try
        {
            File.WriteAllBytes(temp, Array.Empty<byte>()); // PrepareFileTranscodeAsync needs an existing file
            var dest = await StorageFile.GetFileFromPathAsync(temp);
            var transcoder = new MediaTranscoder();
            // Trimming is set only when a stop is given; the start is pinned at zero.
            if (stop is { } end)
            {
                transcoder.TrimStartTime = TimeSpan.Zero;
                transcoder.TrimStopTime = end;
            }
            var prepared = await transcoder.PrepareFileTranscodeAsync(source, dest, profile);
            if (!prepared.CanTranscode)
                throw new MediaShrinkException(prepared.FailureReason == TranscodeFailureReason.CodecNotFound);
            await prepared.TranscodeAsync();
            return await File.ReadAllBytesAsync(temp);
        }
        finally { try { File.Delete(temp); } catch { } }
    }

    /// <summary>A frame at one second in (or mid-clip for shorter clips), at most 640 pixels
    /// wide with the clip's aspect ratio, encoded as JPEG.</summary>
    static async Task<byte[]?> Poster(StorageFile file, TimeSpan length)
    {
        var clip = await MediaClip.CreateFromFileAsync(file);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        var encoding = clip.GetVideoEncodingProperties();
        double width = encoding.Width, height = encoding.Height;
        // Width is capped at 640 and height follows the aspect ratio, so 1280x720 gives a 640x360
        // poster.
        var thumbWidth = (int)Math.Min(640, width);
        var thumbHeight = (int)Math.Max(1, Math.Round(thumbWidth * height / width));
        // The frame is at 1 s, or half the length for shorter clips; a 0.8 s clip gives 0.4 s.
        var at = TimeSpan.FromSeconds(Math.Min(1, length.TotalSeconds / 2));
        using var frame = await composition.GetThumbnailAsync(
            at, thumbWidth, thumbHeight, VideoFramePrecision.NearestFrame);
        var decoder = await BitmapDecoder.CreateAsync(frame);
        return await WorkPhotos.Jpeg(decoder, 1, 0.8);
    }
}
