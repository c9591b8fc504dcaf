using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

/// <summary>
/// All shared state below is guarded by Gate. Entries are keyed by (id, level), where level n
/// decodes at width &gt;&gt; n, and Recent orders them for least-recently-used eviction.
/// </summary>
public static class ShotImages
{
    public const int MaxLevel = 3;
    /// <summary>
    /// Half the processors, kept between 1 and 4 decode workers; for example, 12 cores give 4 and 1
    /// core gives 1.
    /// </summary>
    static readonly int MaxWorkers = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    static readonly object Gate = new();
    static readonly Dictionary<(string, int), LinkedListNode<Entry>> Cache = new();
    // Most recent first.
    static readonly LinkedList<Entry> Recent = new();
    /// <summary>
    /// The budget is compared against estimated pixel bytes from Keep, not real memory use; the
    /// default is 768 MiB.
    /// </summary>
    public static long BudgetBytes { get; set; } = 768L * 1024 * 1024;
    static long _bytes;
    static readonly List<(ShotImageFile File, (string Id, int Level) Key)> Queue = new();
    static readonly Dictionary<(string, int), List<Action<string, int, BitmapSource>>> Waiting = new();
    // A key that failed once is not decoded again until Clear.
    static readonly HashSet<(string, int)> Broken = new();
    static int _workers;

    public static (int Images, long Bytes) Usage
    {
        get { lock (Gate) return (Cache.Count, _bytes); }
    }

    // Decodes on the calling thread when the level is not cached. Null means
    // the image could not be decoded.
    public static BitmapSource Get(ShotImageFile file, int level)
    {
        // Get never consults or fills Broken, so a failed key is decoded again on each call here.
        level = Usable(file, level);
        var key = (file.Id, level);
        lock (Gate)
            if (Cache.TryGetValue(key, out var hit))
            {
                Touch(hit);
                return hit.Value.Image;
            }

        var image = Decode(file, level);
        return image != null ? Keep(key, image) : null;
    }

    // Null means wanted: nothing usable now, the requested level is queued and
    // `ready` fires when it decodes. What a neighbour returns is blurry — the
    // flag says so, and the caller redraws again when `ready` comes.
    public static (BitmapSource Image, bool Blurry) Near(
        ShotImageFile file, int level, Action<string, int, BitmapSource> ready)
    {
        level = Usable(file, level);
        var key = (file.Id, level);
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var hit))
            {
                Touch(hit);
                return (hit.Value.Image, false);
            }
            // A failed decode is not requested again: it would only fail again
            // on every redraw.
            if (Broken.Contains(key))
                return (null, false);
            Request(file, key, ready);
            // Whatever is cached is closer than nothing: the nearest level first.
            for (var d = 1; d <= MaxLevel; d++)
                foreach (var other in new[] { level - d, level + d })
                    if (other >= 0 && other <= MaxLevel && Cache.TryGetValue((file.Id, other), out var near))
                        return (near.Value.Image, true);
            return (null, true);
        }
    }

    // Keeps the picture as the level-0 entry of this id, unless one is cached
    // already; falls back to decoding the file.
    public static void Hold(ShotImageFile file, BitmapSource picture)
    {
        var key = (file.Id, 0);
        lock (Gate)
            if (Cache.ContainsKey(key))
                return;

        var image = Flat(picture) ?? Decode(file, 0);
        if (image != null)
            Keep(key, image);
    }

    // A frozen copy of the picture's pixels. Only Bgra32, or Pbgra32 whose
    // alpha is fully opaque or fully clear; anything else gives null.
    static BitmapSource Flat(BitmapSource picture)
    {
        var straight = picture.Format == System.Windows.Media.PixelFormats.Bgra32;
        if (!straight && picture.Format != System.Windows.Media.PixelFormats.Pbgra32)
            return null;
        var width = picture.PixelWidth;
        var height = picture.PixelHeight;
        // Both accepted formats are 32 bits a pixel, so one uint holds one pixel and the stride is
        // width * 4.
        var pixels = new uint[width * height];
        picture.CopyPixels(pixels, width * 4, 0);
        // The alpha check applies only to Pbgra32; Bgra32 is copied whatever its alpha.
        if (!straight)
            foreach (var p in pixels)
            {
                var a = p >> 24;
                if (a != 0 && a != 255)
                    return null;
            }
        var flat = BitmapSource.Create(
            width, height, 96, 96, picture.Format, null, pixels, width * 4);
        flat.Freeze();
        return flat;
    }

    public static int LevelFor(ShotElement e, ShotImageFile file, double zoom)
    {
        if (zoom <= 0) return 0;
        // The level must match the crop's aspect, not just its longest side: a
        // wide crop on a portrait screenshot would otherwise decode a level whose
        // HEIGHT is 1 px — a flat sliver stretched to the whole card.
        var crop = ShotGeometry.ImageCrop(e, file);
        var screen = Math.Max(e.Width / Math.Max(1, crop.Width),
                              e.Height / Math.Max(1, crop.Height)) * zoom;
        if (screen <= 0 || !double.IsFinite(screen)) return 0;
        // Example: screen 0.3 gives log2(3.33) = 1.74, floored to level 1 (half width). A screen
        // of 1 or more gives a negative log, clamped to 0.
        return Usable(file, Math.Clamp((int)Math.Floor(Math.Log2(1 / screen)), 0, MaxLevel));
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Cache.Clear();
            Recent.Clear();
            Broken.Clear();
            _bytes = 0;
        }
    }

    public static bool HasQueued { get { lock (Gate) return Queue.Count > 0; } }

    // Drops queued decodes that are no longer wanted and that nobody but
    // `ready` waits for.
    public static void DropQueued(Action<string, int, BitmapSource> ready, IReadOnlySet<(string, int)> wanted)
    {
        lock (Gate)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (var i = Queue.Count - 1; i >= 0; i--)
            {
                var key = Queue[i].Key;
                if (!wanted.Contains(key)
                    && Waiting.TryGetValue(key, out var waiters) && waiters.Count == 1
                    && waiters[0] == ready)
                {
                    Queue.RemoveAt(i);
                    Waiting.Remove(key);
                }
            }
            // Wakes WaitIdle, since the queue may now be empty.
            Monitor.PulseAll(Gate);
        }
    }

    // No worker busy and nothing queued; false when the time runs out first.
    public static bool WaitIdle(int milliseconds = 30000)
    {
        var deadline = Environment.TickCount64 + milliseconds;
        // Monitor.Wait releases Gate while waiting; Work and DropQueued pulse it when the state
        // changes.
        lock (Gate) while (_workers > 0 || Queue.Count > 0)
        {
            var left = deadline - Environment.TickCount64;
            if (left <= 0)
                return false;
            Monitor.Wait(Gate, (int)left);
        }
        return true;
    }

    static int Usable(ShotImageFile file, int level)
    {
        level = Math.Clamp(level, 0, MaxLevel);
        while (level > 0 && (file.Width >> level < 16 || file.Height >> level < 1)) level--;
        return level;
    }

    static void Touch(LinkedListNode<Entry> node)
    {
        Recent.Remove(node);
        Recent.AddFirst(node);
    }

    // The cache lock orders adoption against eviction. A competing decode at the
    // same key keeps the instance already in the cache.
    static BitmapSource Keep((string, int) key, BitmapSource image)
    {
        // At least four bytes a pixel, more for wider formats.
        var bytes = (long)image.PixelWidth * image.PixelHeight
                  * Math.Max(4, (image.Format.BitsPerPixel + 7) / 8);
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var race))
                return race.Value.Image;
            var node = Recent.AddFirst(new Entry(key, image, bytes));
            Cache[key] = node;
            _bytes += bytes;
            // Never evicts the entry just added, even when it alone exceeds the
            // budget; otherwise it would be decoded again on every request.
            while (_bytes > BudgetBytes && Recent.Last is { } victim && victim != node)
            {
                Recent.RemoveLast();
                Cache.Remove(victim.Value.Key);
                _bytes -= victim.Value.Bytes;
            }
        }
        return image;
    }

    static void Request(ShotImageFile file, (string, int) key, Action<string, int, BitmapSource> ready)
    {
        if (Waiting.TryGetValue(key, out var waiting))
        {
            if (!waiting.Contains(ready))
                waiting.Add(ready);
            return;
        }
        // Only the first requester queues a decode; later ones for the same key are added as
        // waiters.
        Waiting[key] = [ready];
        Queue.Add((file, key));
        // At the cap no worker is started; the running workers drain the queue until it is empty.
        if (_workers >= MaxWorkers) return;
        _workers++;
        Task.Run(Work);
    }

    static void Work()
    {
        while (true)
        {
            ShotImageFile file;
            (string Id, int Level) key;
            lock (Gate)
            {
                if (Queue.Count == 0)
                {
                    _workers--;
                    Monitor.PulseAll(Gate);
                    break;
                }
                (file, key) = Queue[^1];
                Queue.RemoveAt(Queue.Count - 1);
            }
            // Keep completes WHILE the key is still in Waiting: a consumer that
            // asks in between lands in the Contains branch and keeps its answer,
            // instead of re-queueing a decode that is two lines from done.
            var image = Decode(file, key.Level);
            if (image != null) image = Keep(key, image);
            List<Action<string, int, BitmapSource>> waiters;
            lock (Gate)
            {
                // A key dropped by DropQueued is never taken from the queue, so the waiters found
                // here are the ones for this decode.
                Waiting.Remove(key, out waiters);
                if (image is null) Broken.Add(key);
            }
            // Callbacks run outside Gate, so a waiter may call back into ShotImages without
            // blocking the other workers; a failed decode passes null.
            foreach (var waiter in waiters ?? [])
                waiter(key.Id, key.Level, image);
        }
    }

    static BitmapSource Decode(ShotImageFile file, int level)
    {
        try
        {
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad reads the whole stream inside EndInit, which Freeze needs before the image is
            // used on other threads.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            decoded.StreamSource = new MemoryStream(file.Bytes, false);
            if (level > 0)
                decoded.DecodePixelWidth = Math.Max(1, file.Width >> level);
            decoded.EndInit();
            decoded.Freeze();
            return decoded;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
            or FileFormatException or ArgumentException or InvalidOperationException
            or OverflowException or OutOfMemoryException or ExternalException)
        {
            return null;
        }
    }

    sealed record Entry((string, int) Key, BitmapSource Image, long Bytes);
}
