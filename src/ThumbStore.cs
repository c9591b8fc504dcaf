using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVRARO.Shot;

/// <summary>
///     The thumbnails of every library, kept once per user in the program's folder under the local application data: a
///     picture's jpeg per stage and its sidecar <see cref="Info" />, both named by the picture's key.
/// </summary>
public static class ThumbStore
{
    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRARO", "thumbs");

    /// <summary>The key of the file as it is now.</summary>
    public static string Key(FileInfo file) => Key(file.FullName, file.Length, file.LastWriteTimeUtc);

    /// <summary>
    ///     A hash of the full path (ignoring case), the length and the write time: a file that changes or moves gets a new key,
    ///     so an old thumbnail is never shown for it.
    /// </summary>
    public static string Key(string path, long length, DateTime lastWriteUtc)
    {
        var text = Path.GetFullPath(path).ToUpperInvariant() + "|" + length + "|" + lastWriteUtc.Ticks;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 16);
    }

    /// <summary>Where the jpeg of this stage is, or would be, kept. The key's first two letters split the store.</summary>
    public static string PathOf(string key, int stage) => Path.Combine(Folder, key[..2], key + "-" + stage + ".jpg");

    static string InfoPath(string key) => Path.Combine(Folder, key[..2], key + ".json");

    public static string? Find(string key, int stage)
    {
        var path = PathOf(key, stage);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The sidecar; <c>null</c> when none is kept or it cannot be read.</summary>
    public static Info? FindInfo(string key)
    {
        try
        {
            return JsonSerializer.Deserialize<Info>(File.ReadAllBytes(InfoPath(key)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Note(string key, Info info) => Save(InfoPath(key), JsonSerializer.SerializeToUtf8Bytes(info));

    public static void Write(string key, int stage, byte[] jpeg) => Save(PathOf(key, stage), jpeg);

    static void Save(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ShotFile.WriteAtomic(path, bytes);
    }

    /// <summary>
    ///     What is known of the file under a key: its size in pixels, a video's length in milliseconds (0 for a picture),
    ///     whether it was edited here, and whether it is a video.
    /// </summary>
    public readonly record struct Info(int Width, int Height, long DurationMs, bool Edited, bool Video);
}
