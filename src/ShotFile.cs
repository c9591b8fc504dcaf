using System.IO;
using System.Runtime.InteropServices;

namespace EVRARO.Shot;

/// <summary>
/// Pictures and boards on disk: atomic writes and the change guard.
/// </summary>
public static class ShotFile
{
    /// <summary>
    /// Writes through a hidden temp file beside the target, then moves it over the target, so a
    /// reader never sees a half-written file. The temp name starts with a dot and ends in .tmp.
    /// </summary>
    public static void WriteAtomic(string path, Action<Stream> write) => Write(path, write, false);

    /// <param name="syncDirectory">Also waits until the move itself is on the disk.</param>
    public static void WriteAtomic(string path, byte[] bytes, bool syncDirectory = false)
        => Write(path, stream => stream.Write(bytes), syncDirectory);

    private static void Write(string path, Action<Stream> write, bool writeThrough)
    {
        var full = Path.GetFullPath(path);
        var temp = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
            }
            if (writeThrough && OperatingSystem.IsWindows())
            {
                if (!MoveFileEx(temp, full, MoveReplaceExisting | MoveWriteThrough))
                    throw new IOException("파일을 바꿔 넣지 못했습니다 · " + full, Marshal.GetHRForLastWin32Error());
            }
            else File.Move(temp, full, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private const int MoveReplaceExisting = 1, MoveWriteThrough = 8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string from, string to, int flags);

    /// <summary>The file's length and last write time, or null when there is no file.</summary>
    public static (long, DateTime)? Stamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }

    /// <summary>
    /// <paramref name="path"/> when nothing changed it on disk since <paramref name="stamp"/>;
    /// else a free name beside it ("name (2).png"), so a save never overwrites another's work.
    /// </summary>
    public static string ClearOfChange(string path, (long, DateTime)? stamp)
    {
        if (Stamp(path) is not { } now || now == stamp) return path;
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var chosen = path;
        for (var n = 2; File.Exists(chosen) || Directory.Exists(chosen); ++n) chosen = Path.Combine(folder, stem + " (" + n + ")" + ext);
        return chosen;
    }
}
