/*
 * Loads thumbnail bitmaps from disk and keeps weak references to them keyed by path, so repeated
 * requests reuse a decoded image while something else still holds it. GetImageAsync moves the
 * decoding onto the thread pool. PreloadImagesAsync warms the cache in batches of eight concurrent
 * loads.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace SoundBoard.App.Services;

public class ImageCacheService
{
    private readonly Dictionary<string, WeakReference<BitmapImage>> _cache = new();
    private readonly object _cacheLock = new();

    public BitmapImage? GetImage(string imagePath)
    {
        // Empty or missing paths return null without touching the cache.
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
            return null;

        lock (_cacheLock)
        {
            // An entry whose image was collected falls through and is decoded again, and the new
            // image overwrites that entry.
            if (_cache.TryGetValue(imagePath, out var weakRef) &&
                weakRef.TryGetTarget(out var cachedImage))
            {
                return cachedImage;
            }
        }

        // Decoding happens outside the lock, so two callers can load the same path at once; the
        // later write replaces the earlier entry.
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // A relative path makes the Uri constructor throw, and the catch turns that into null.
            image.UriSource = new Uri(imagePath, UriKind.Absolute);
            image.DecodePixelWidth = 120;
            // OnLoad reads the whole file during EndInit, and Freeze lets the image be used from
            // threads other than the one that built it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            lock (_cacheLock)
            {
                _cache[imagePath] = new WeakReference<BitmapImage>(image);
            }

            return image;
        }
        catch
        {
            return null;
        }
    }

    public async Task<BitmapImage?> GetImageAsync(string imagePath)
    {
        return await Task.Run(() => GetImage(imagePath));
    }

    public void ClearCache()
    {
        lock (_cacheLock)
        {
            _cache.Clear();
        }
    }

    public async Task PreloadImagesAsync(IEnumerable<string> imagePaths)
    {
        var uniquePaths = imagePaths
            .Where(path => !string.IsNullOrEmpty(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => { lock (_cacheLock) return !_cache.ContainsKey(path); })
            .ToList();

        foreach (var batch in uniquePaths.Chunk(8))
            await Task.WhenAll(batch.Select(GetImageAsync));
    }
}
