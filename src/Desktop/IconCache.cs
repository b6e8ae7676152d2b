using System.Collections.Concurrent;
using Bridge.Kit.Storage;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Bridge.Desktop;

/// <summary>
/// An icon for a file as a data URI: the shell's thumbnail for the file, rescaled and encoded as a PNG.
/// </summary>
internal static class IconCache
{
    private static readonly ConcurrentDictionary<string, string?> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The icon's data URI if it is already known; else null, and fetching it is started.</summary>
    public static string? ForFile(string path)
    {
        // A null entry means the load is running or has failed, so a path is fetched at most once;
        // a failed load leaves null and is never retried.
        if (Cache.TryGetValue(path, out var uri)) return uri;
        // Marking the path before starting the load keeps repeated calls from starting more loads
        // for it.
        Cache[path] = null;
        // Not awaited: the caller gets null now and finds the data URI on a later call.
        _ = Load(path);
        return null;
    }

    private static async Task Load(string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            using var thumb = await file.GetThumbnailAsync(
                ThumbnailMode.SingleItem, 64, ThumbnailOptions.UseCurrentScale);
            // The thumbnail is requested at 64 but ToPng caps at 128, so a display scale above 1
            // can still give a larger image.
            Cache[path] = await ToPng(thumb);
        }
        catch (Exception ex) { Log.Warn($"icon for {Path.GetFileName(path)}: {ex.Message}"); }
    }

    /// <summary>A stream of any bitmap format, as a PNG data URI up to <paramref name="maxSize"/> pixels across.</summary>
    public static async Task<string> ToPng(IRandomAccessStream stream, uint maxSize = 128)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        using var png = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
        encoder.SetSoftwareBitmap(bitmap);
        // Only shrinks, never enlarges: a 256×192 image gives scale 0.5 and becomes 128×96.
        var scale = Math.Min(1.0, (double)maxSize / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        if (scale < 1.0)
        {
            encoder.BitmapTransform.ScaledWidth  = (uint)(bitmap.PixelWidth  * scale);
            encoder.BitmapTransform.ScaledHeight = (uint)(bitmap.PixelHeight * scale);
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();

        var bytes = new byte[png.Size];
        // The encoder leaves the stream positioned at its end.
        png.Seek(0);
        using var reader = new DataReader(png.GetInputStreamAt(0));
        await reader.LoadAsync((uint)png.Size);
        reader.ReadBytes(bytes);
        return $"data:image/png;base64,{Convert.ToBase64String(bytes)}";
    }
}
