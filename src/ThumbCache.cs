using System.IO;

namespace EVRARO.Shot;

/// <summary>
///     The thumbnail cache over <see cref="ThumbStore" />: a picture's jpeg per stage and its sidecar <see cref="Meta" />,
///     both under the picture's key.
/// </summary>
public sealed class ThumbCache
{
    /// <summary>The thumbnail folder's name inside the root.</summary>
    public const string FolderName = ".axe-thumbs";

    public ThumbCache(string root)
    {
        // The root is made absolute once, so Root and Folder stay the same even if the working
        // directory changes later.
        Root = Path.GetFullPath(root);
        Folder = Path.Combine(Root, FolderName);
    }

    /// <summary>The root folder, as a full path.</summary>
    public string Root
    {
        get;
    }

    /// <summary>The thumbnail folder on disk.</summary>
    public string Folder
    {
        get;
    }

    /// <summary>Returns the content key for this file – the <see cref="ThumbStore" /> identity.</summary>
    public string Key(FileInfo file) => ThumbStore.Key(file);

    /// <summary>Returns the content key for a path's size and time.</summary>
    public static string Key(string path, long length, DateTime lastWriteUtc)
        => ThumbStore.Key(path, length, lastWriteUtc);

    /// <summary>The stored thumbnail's path at this stage.</summary>
    public string ThumbPath(string key, int stage = 256)
        => ThumbStore.PathOf(key, stage);

    /// <summary>Returns the stored thumbnail at this stage or <c>null</c>.</summary>
    public string? FindThumb(string key, int stage = 256)
        => ThumbStore.Find(key, stage);

    /// <summary>Deletes the thumbnail folder in the background, ignoring failures.</summary>
    public void DeleteFolder()
    {
        // The path is captured before the task starts, so the background delete removes the folder
        // that existed at call time.
        var old = Folder;
        // The caller does not wait. The folder may still exist, or be part-way deleted, when DeleteFolder
        // returns.
        Task.Run(() =>
        {
            try
            {
                if (Directory.Exists(old))
                {
                    // The delete is recursive and takes every stored thumbnail with it. IO and
                    // access failures are swallowed; any other exception is left to the task.
                    Directory.Delete(old, true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        });
    }

    /// <summary>
    ///     Reads a picture's sidecar <see cref="Meta" />; <c>null</c> when none is recorded or it has no width.
    /// </summary>
    public Meta? Find(string key)
    {
        var info = ThumbStore.FindInfo(key);
        // A record with zero or negative width counts as absent, so callers never get a Meta with
        // no usable size.
        return info is { Width: > 0 } i ? new Meta(i.Width, i.Height, i.Edited) : null;
    }

    /// <summary>Whether a thumbnail is stored at this stage.</summary>
    public bool HasThumb(string key, int stage = 256) => FindThumb(key, stage) is not null;

    /// <summary>Records a picture's sidecar data without storing a thumbnail.</summary>
    public void Note(string key, Meta meta)
        => ThumbStore.Note(key, new ThumbStore.Info(meta.Width, meta.Height, 0, meta.Edited, false));

    /// <summary>Stores a picture's sidecar data and its jpeg at this stage.</summary>
    public void Put(string key, Meta meta, byte[] jpeg, int stage = 256)
    {
        // The sidecar is written before the jpeg. If the write fails, the size record is still
        // kept.
        Note(key, meta);
        ThumbStore.Write(key, stage, jpeg);
    }

    /// <summary>A picture's sidecar data.</summary>
    public readonly record struct Meta(int Width, int Height, bool Edited);
}
