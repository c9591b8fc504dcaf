using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>
/// Pictures and boards on disk: the scene JSON, the program's own PNG chunks, atomic writes and
/// the change guard.
/// </summary>
public static class ShotFile
{
    /// <summary>The scene JSON: camelCase names, enums by name, colours as "#AARRGGBB".</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    // 그림·보드 파일에 더하는 청크 · 보조(소문자)·사적(소문자)이고, 그림을 고친 프로그램은 옮기지 않는다(대문자).
    private const string SceneChunk = "axSC", BaseChunk = "axBS", FileChunk = "axFL";

    /// <summary>What a picture or board file carries: the scene, the base picture (empty for a
    /// board) and what reading had to repair or drop.</summary>
    public sealed record Embedded(ShotScene Scene, byte[] BasePng, IReadOnlyList<string> Problems);

    /// <summary>The scene as JSON. Its image files are not in it (<see cref="ShotScene.Files"/>).</summary>
    public static string Serialize(ShotScene scene) => JsonSerializer.Serialize(scene, Json);

    /// <summary>
    /// Reads a scene written by <see cref="Serialize"/> and attaches <paramref name="files"/>.
    /// What fails the rules is repaired as <see cref="Extract"/> does; a scene that still fails
    /// throws <see cref="InvalidOperationException"/>, unreadable JSON <see cref="JsonException"/>.
    /// </summary>
    public static ShotScene Deserialize(string json, IReadOnlyDictionary<string, ShotImageFile> files)
    {
        List<string> problems = [];
        return Repair(Read(json, files), problems)
            ?? throw new InvalidOperationException("장면 불변식 · " + string.Join(" / ", problems));
    }

    private static ShotScene Read(string json, IReadOnlyDictionary<string, ShotImageFile> files)
    {
        var node = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("장면이 객체가 아니다");
        var scene = ShotMigrations.Upgrade(node).Deserialize<ShotScene>(Json) ?? throw new JsonException("장면이 없다");
        return scene with { Files = files.ToImmutableDictionary() };
    }

    /// <summary>
    /// Drops the files and elements that fail the rules, and raises NextId past the ids in use,
    /// saying so in <paramref name="problems"/>. Null when the scene still fails.
    /// </summary>
    private static ShotScene? Repair(ShotScene scene, List<string> problems)
    {
        var left = ShotRules.Check(scene);
        if (!scene.Elements.IsDefault && left.Count > 0)
        {
            var files = scene.Files.Where(f => f.Key == f.Value.Id && ShotFiles.Problem(f.Value) is null).ToImmutableDictionary();
            // Each element is tried alone on the scene's base; labels are tried apart from their
            // hosts, which are checked below.
            var probe = scene with { Elements = [], Files = files, Crop = null, BaseMask = null };
            var kept = scene.Elements
                .Where(e => e is not null && ShotRules.Check(probe with { Elements = [e with { ContainerId = null }] }).Count == 0)
                .DistinctBy(e => e.Id).ToList();
            var hosts = kept.Where(e => e.ContainerId is null).Select(e => e.Id).ToHashSet();
            kept.RemoveAll(e => e.ContainerId is { } host && !hosts.Contains(host));
            if (files.Count < scene.Files.Count) problems.Add($"쓸 수 없는 그림 파일 {scene.Files.Count - files.Count}개를 뺐습니다");
            if (kept.Count < scene.Elements.Length) problems.Add($"읽을 수 없는 도형 {scene.Elements.Length - kept.Count}개를 뺐습니다");
            scene = scene with { Elements = [.. kept], Files = files };
            left = ShotRules.Check(scene);
        }
        if (left.Count > 0)
        {
            problems.AddRange(left);
            return null;
        }
        var raised = ShotRules.RaiseNextId(scene);
        if (!ReferenceEquals(raised, scene)) problems.Add("새 도형 번호가 이미 쓰인 번호와 겹쳐 올렸습니다");
        return raised;
    }

    /// <summary>The elements JSON of the clipboard (a list of <see cref="ShotElement"/>); null when unreadable.</summary>
    public static List<ShotElement>? ReadElements(string json)
    {
        try
        {
            var elements = JsonSerializer.Deserialize<List<ShotElement>>(json, Json);
            return elements is null || elements.Contains(null!) ? null : elements;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The head of one image file as a record (head + bytes): a 4-byte big-endian length, then
    /// "id\nmime\nwidth\nheight" in UTF-8.
    /// </summary>
    public static byte[] PackFileHead(ShotImageFile file)
    {
        var text = Encoding.UTF8.GetBytes(string.Join('\n', file.Id, file.MimeType,
            file.Width.ToString(CultureInfo.InvariantCulture), file.Height.ToString(CultureInfo.InvariantCulture)));
        var head = new byte[4 + text.Length];
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)text.Length);
        text.CopyTo(head, 4);
        return head;
    }

    /// <summary>One file back from its record; null when the record is cut short, malformed, or
    /// its bytes are not the ones its id names.</summary>
    public static ShotImageFile? UnpackFile(byte[] record)
    {
        if (record.Length < 4 || BinaryPrimitives.ReadUInt32BigEndian(record) is var length && length > record.Length - 4)
            return null;
        // Fields past the fourth are left for a newer build.
        var head = Encoding.UTF8.GetString(record, 4, (int)length).Split('\n');
        var bytes = record[(4 + (int)length)..];
        return head.Length >= 4 && head[0] == ShotFiles.IdOf(bytes)
               && int.TryParse(head[2], NumberStyles.None, CultureInfo.InvariantCulture, out var width)
               && int.TryParse(head[3], NumberStyles.None, CultureInfo.InvariantCulture, out var height)
            ? new ShotImageFile(head[0], head[1], width, height, bytes)
            : null;
    }

    /// <summary>
    /// Writes <paramref name="png"/> with the scene, its used image files and, for a picture,
    /// <paramref name="basePng"/> added as the program's own chunks before IEND. Other programs
    /// show the PNG's own pixels.
    /// </summary>
    public static void EmbedTo(Stream output, byte[] png, ShotScene scene, byte[]? basePng = null)
    {
        if (!PngChunks.IsPng(png)) throw new ArgumentException("PNG 가 아니다", nameof(png));
        output.Write(png.AsSpan(0, 8));
        // A scene already in the PNG is replaced, never doubled.
        foreach (var chunk in PngChunks.Read(png))
            if (chunk.Type != "IEND" && !IsOurs(chunk.Type)) output.Write(chunk.Whole.Span);

        using (var packed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(Encoding.UTF8.GetBytes(Serialize(scene)));
            PngChunks.Write(output, SceneChunk, packed.GetBuffer().AsSpan(0, (int)packed.Length));
        }
        if (basePng != null) PngChunks.Write(output, BaseChunk, basePng);
        foreach (var file in scene.WithoutUnusedFiles().Files.Values.OrderBy(f => f.Id, StringComparer.Ordinal))
            PngChunks.Write(output, FileChunk, [.. PackFileHead(file), .. file.Bytes]);
        PngChunks.Write(output, "IEND", []);
    }

    /// <summary>The bytes carry any of the program's chunks, readable or not.</summary>
    public static bool HasOurChunks(byte[] png) => PngChunks.Read(png).Any(chunk => IsOurs(chunk.Type));

    private static bool IsOurs(string type) => type is SceneChunk or BaseChunk or FileChunk;

    /// <summary>
    /// The scene a picture or board file carries, read through the migrations and the rules and
    /// repaired where it plainly can be (<see cref="Embedded.Problems"/>). Null when there is no
    /// scene, or it, or a picture's base, can't be read.
    /// </summary>
    public static Embedded? Extract(byte[] bytes)
    {
        byte[]? packed = null;
        byte[] basePng = [];
        Dictionary<string, ShotImageFile> files = [];
        var broken = 0;
        foreach (var chunk in PngChunks.Read(bytes))
        {
            if (!IsOurs(chunk.Type)) continue;
            if (chunk.Type == FileChunk)
            {
                // 깨진 그림 파일은 빼고 읽는다 · 그것을 쓰는 도형은 Repair 가 뺀다.
                if (chunk.Intact && UnpackFile(chunk.Data.ToArray()) is { } file) files[file.Id] = file;
                else broken++;
                continue;
            }
            if (!chunk.Intact) return null;
            if (chunk.Type == SceneChunk) packed ??= chunk.Data.ToArray();
            else basePng = chunk.Data.ToArray();
        }
        if (packed is null) return null;

        List<string> problems = [];
        if (broken > 0) problems.Add($"깨진 그림 파일 {broken}개를 뺐습니다");
        ShotScene? scene;
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
            using var reader = new StreamReader(zlib, Encoding.UTF8);
            scene = Repair(Read(reader.ReadToEnd(), files), problems);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
        if (scene is null) return null;
        if (scene.IsBoard) return new(scene, [], problems);
        // A picture reopens editable only over its own base.
        return PngChunks.IsPng(basePng) && PngChunks.Size(basePng) == (scene.BaseWidth, scene.BaseHeight)
            ? new(scene, basePng, problems)
            : null;
    }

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
        return LibraryFiles.Unique(Path.GetDirectoryName(Path.GetFullPath(path))!, path, false);
    }
}
