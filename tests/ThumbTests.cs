/*
 * Tests the thumbnail cache and store. Keys are built from a file's path, length and write time. A
 * record and a thumbnail are put under a key and then found again. Thumbnails go to the shared
 * store, not to _root, so Dispose removes every file the tests created under their keys.
 */
using System.IO;
using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public sealed class ThumbTests : IDisposable
{
    /// <summary>
    /// A unique folder that holds the test pictures and is handed to ThumbCache.
    /// </summary>
    readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "thumb-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Keys the tests used, so Dispose can remove their entries from the store.
    /// </summary>
    readonly List<string> _keys = [];

    // The store is the user's, not the library's: what a test put there goes again.
    public void Dispose()
    {
        Directory.Delete(_root, true);
        foreach (var key in _keys)
        {
            // The shard folder is taken from the path for size 256. Every file there whose name
            // starts with the key is removed, whatever its size. The shard is deleted only once
            // nothing else is left in it.
            var shard = Path.GetDirectoryName(ThumbStore.PathOf(key, 256))!;
            foreach (var file in Directory.GetFiles(shard, key + "*")) File.Delete(file);
            if (!Directory.EnumerateFileSystemEntries(shard).Any()) Directory.Delete(shard);
        }
    }

    [Fact]
    public void PutThenFind()
    {
        var cache = new ThumbCache(_root);
        var picture = new FileInfo(Path.Combine(_root, "a.png"));
        File.WriteAllBytes(picture.FullName, [1, 2, 3]);
        var key = cache.Key(picture);
        _keys.Add(key);
        Assert.Null(cache.Find(key));
        Assert.False(cache.HasThumb(key));

        // Stores the record together with a 64-pixel thumbnail.
        cache.Put(key, new ThumbCache.Meta(640, 480, true), [0xFF, 0xD8], 64);
        Assert.Equal(new ThumbCache.Meta(640, 480, true), cache.Find(key));
        Assert.True(cache.HasThumb(key, 64));
        // HasThumb without a size asks for something other than the 64-pixel thumbnail, which is
        // the only one stored.
        Assert.False(cache.HasThumb(key));
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(cache.FindThumb(key, 64)!));
        Assert.Equal(ThumbStore.PathOf(key, 64), cache.ThumbPath(key, 64));
        // The store's info carries the width, height and flag taken from the record.
        Assert.Equal(new ThumbStore.Info(640, 480, 0, true, false), ThumbStore.FindInfo(key));

        cache.Note(key, new ThumbCache.Meta(0, 10, false));   // no width: no record
        Assert.Null(cache.Find(key));
    }

    [Fact]
    public void AChangedFileGetsANewKey()
    {
        var path = Path.Combine(_root, "a.png");
        File.WriteAllBytes(path, [1]);
        var time = File.GetLastWriteTimeUtc(path);
        var key = ThumbStore.Key(new FileInfo(path));
        // A key from FileInfo equals one built from path, length and UTC write time, and
        // upper-casing the path does not change it.
        Assert.Equal(key, ThumbCache.Key(path.ToUpperInvariant(), 1, time));
        // Changing the length, the write time by one second or the file name each gives a new key.
        Assert.NotEqual(key, ThumbStore.Key(path, 2, time));
        Assert.NotEqual(key, ThumbStore.Key(path, 1, time.AddSeconds(1)));
        Assert.NotEqual(key, ThumbStore.Key(Path.Combine(_root, "b.png"), 1, time));
        File.WriteAllBytes(path, [2]);
        File.SetLastWriteTimeUtc(path, time.AddMinutes(1));
        Assert.NotEqual(key, ThumbStore.Key(new FileInfo(path)));
    }
}
