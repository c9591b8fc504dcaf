/*
 * Keeps crash-recovery copies of unsaved edits in a hidden folder under a root directory, and
 * lists and restores copies that were left behind. Watch subscribes to a session's change and save
 * events; a change arms a one-shot timer through Schedule, and the timer calls Flush. Flush writes
 * up to three files for the session: a JSON scene document, a base PNG, and a pack of the image
 * files the scene uses. Two locks protect the work: _io serializes whole flushes, and _gate guards
 * the shared dictionaries only for short snapshots. A generation counter that Drop increments lets
 * a flush already in progress throw away what it just wrote. Pending scans the folder and Restore
 * rebuilds a session from one entry, then watches that session again.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EVRARO.Shot;

/// <summary>저장하지 않은 편집을 숨은 비상 보호 폴더에 잠시 뒤 적어 두고,
/// 정상 종료로 치워지지 않은 사본을 다음에 되살릴 수 있게 한다.</summary>
public sealed class ShotRecovery
{
    /// <summary>
    /// Called on every use, so Folder, StoredPath and ResolvePath follow whatever the root returns
    /// at that moment.
    /// </summary>
    private readonly Func<string> _root;

    private readonly TimeSpan _delay;
    /// <summary>
    /// Guards all the session dictionaries below; it is held only briefly and may be taken while
    /// _io is held, never the other way round.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Held for an entire Flush, so two flushes never write the same copy set at the same time.
    /// </summary>
    private readonly object _io = new();
    private readonly Dictionary<ShotSession, Hooks> _watched = [];
    /// <summary>
    /// Drop increments this counter. Flush reads it before writing and again afterwards, and a
    /// mismatch means its output must be discarded.
    /// </summary>
    private readonly Dictionary<ShotSession, int> _generation = [];
    private readonly Dictionary<ShotSession, Timer> _timers = [];
    /// <summary>
    /// The scene and base paths last written for each session, so a later clean flush, Drop or
    /// Unwatch knows which files to delete.
    /// </summary>
    private readonly Dictionary<ShotSession, (string? Scene, string Base)> _written = [];
    /// <summary>
    /// Remembers the exact byte array last written as the base PNG. Flush compares by reference, so
    /// the same array instance skips the rewrite.
    /// </summary>
    private readonly ConditionalWeakTable<ShotSession, byte[]> _writtenBase = new();

    /// <summary>예약한 뒤 이만큼 기다렸다가 쓴다.</summary>
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(2);

    public const string FolderName = ".axe-recover";
    public const string SceneExtension = ".shot.json";
    public const string BaseExtension = ".shot.png";
    public const string FilesExtension = ".shot.files";

    /// <summary>
    /// A null delay falls back to DefaultDelay, which is two seconds.
    /// </summary>
    public ShotRecovery(Func<string> root, TimeSpan? delay = null)
    {
        _root = root;
        _delay = delay ?? DefaultDelay;
    }

    /// <summary>
    /// Strips a trailing ".shot.json" without regard to case, so "dir/foo.shot.json" becomes
    /// "dir/foo"; any other path is returned unchanged.
    /// </summary>
    private static string StemOf(string scenePath) =>
        scenePath.EndsWith(SceneExtension, StringComparison.OrdinalIgnoreCase)
            ? scenePath[..^SceneExtension.Length]
            : scenePath;

    /// <summary>
    /// Hashes the file ids joined by "|" with SHA-1 and keeps the first 8 hex digits, giving a name
    /// such as "foo-1a2b3c4d.&lt;8 hex&gt;.shot.files". Callers sort the ids first, so the same set
    /// of ids always yields the same name.
    /// </summary>
    private static string PackName(string scenePath, IEnumerable<ShotImageFile> files) =>
           Path.GetFileName(StemOf(scenePath))
           + "." + Convert.ToHexStringLower(
                   SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("|", files.Select(f => f.Id)))))[..8]
           + FilesExtension;

    /// <summary>
    /// Lists every pack whose name matches "&lt;stem&gt;.*.shot.files" in the scene's folder. The
    /// list is materialized so callers can delete files while iterating, and a missing folder or an
    /// IO error yields an empty list.
    /// </summary>
    private static IEnumerable<string> PacksOf(string scenePath)
    {
        string? folder = Path.GetDirectoryName(scenePath);
        if (folder is null || !Directory.Exists(folder))
            return [];
        try
        {
            string stem = Path.GetFileName(StemOf(scenePath));
            return Directory.EnumerateFiles(folder, stem + ".*" + FilesExtension).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>비상 보호 쓰기가 실패했음을 알린다 · 타이머에서 나는 실패는 던질 수 없으므로
    /// 이 경로로 올린다.</summary>
    public event Action<Exception>? Failed;

    /// <summary>비상 보호 폴더 경로다.</summary>
    public string Folder => Path.Combine(_root(), FolderName);

    /// <summary>이 편집을 비상 보호하기 시작한다 · 곧바로는 쓰지 않는다(<see cref="Schedule"/>).</summary>
    public void Watch(ShotSession session)
    {
        // Board scenes are never watched, so none of their edits are protected.
        if (session.Scene.IsBoard)
            return;
        lock (_gate)
        {
            if (_watched.ContainsKey(session)) return;

            // The change handler schedules a flush when file ids changed, the order changed, the
            // scene instance was replaced, or the session is no longer dirty. The last case lets
            // the flush delete the copy. The save handler drops the copies but keeps watching.
            Hooks hooks = new(
                change =>
                {
                    if (change.Changed.Count > 0 || change.OrderChanged ||
                        !ReferenceEquals(change.Before, change.After) || !session.Dirty)
                    {
                        Schedule(session);
                    }
                },
                () => Drop(session, true));
            session.Changed += hooks.Changed;
            session.Saved += hooks.Saved;
            _watched[session] = hooks;
        }
    }

    /// <summary>곧 저장하게 예약한다 · 이미 예약돼 있으면 그대로 둔다.</summary>
    public void Schedule(ShotSession session)
    {
        lock (_gate)
        {
            // Sessions that are not watched are ignored, and an already armed timer is left alone,
            // so a burst of changes produces one write _delay after the first change.
            if (!_watched.ContainsKey(session) || _timers.ContainsKey(session)) return;
            // The infinite period makes the timer fire once. The callback runs on a pool thread,
            // so it goes through FlushQuietly, which reports errors through Failed instead of
            // throwing them.
            _timers[session] = new Timer(_ => FlushQuietly(session), null, _delay,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>이 편집의 비상 사본을 지금 쓰거나(바뀐 것이 있으면) 지운다(바뀐 것이 없으면).
    /// <see cref="ShotScene.BaseOverride"/>가 있으면 세션의 바탕 대신 그것을 비상 그림으로 두고,
    /// 장면이 실제로 쓰는 파일만 따로 묶어 둔다 · 쓴 장면 경로를 돌려준다.</summary>
    public string? Flush(ShotSession session)
    {
        lock (_io)
        {
            ShotScene scene;
            string image;
            int generation;
            (string? Scene, string Base) before;
            lock (_gate)
            {
                // A direct flush supersedes the pending timer, and removing the entry lets the
                // next change arm a new one.
                if (_timers.Remove(session, out Timer? pending))
                    pending.Dispose();
                if (!_watched.ContainsKey(session))
                    return null;
                image = session.Path;
                if (image is null) return null;
                // A clean session has nothing to protect, so its earlier copy set is deleted and
                // nothing is written.
                if (!session.Dirty)
                {
                    if (_written.Remove(session, out (string? Scene, string Base) stored))
                        DeleteSet(stored.Scene, stored.Base);
                    return null;
                }
                scene = session.Scene;
                // The generation and the previous paths are snapshotted under _gate so the slow
                // disk work below can run without holding that lock.
                generation = _generation.GetValueOrDefault(session);
                _written.TryGetValue(session, out before);
            }
            (string scenePath, string basePath) = PathsFor(image);

            if (!Directory.Exists(Folder))
                Directory.CreateDirectory(Folder).Attributes |= FileAttributes.Hidden;

            // When the scene has a BaseOverride, its bytes replace the session's base image as the
            // recovery image.
            byte[] basePng = scene.BaseOverride?.Bytes ?? session.BasePng;
            // The base PNG is rewritten when the target path changed, the file is missing, nothing
            // has been recorded yet, or a different array instance is supplied.
            if (before.Base != basePath || !File.Exists(basePath) ||
                !_writtenBase.TryGetValue(session, out byte[]? alreadyWrittenBase) ||
                alreadyWrittenBase != basePng)
            {
                ShotFile.WriteAtomic(basePath, basePng);
                _writtenBase.AddOrUpdate(session, basePng);
            }

            // 장면이 실제로 쓰는 파일만 장면과 따로 묶어 쓴다.
            List<ShotImageFile> used = scene.WithoutUnusedFiles().Files.Values
                .OrderBy(file => file.Id, StringComparer.Ordinal).ToList();
            // With no used files there is no pack, and the scene document then carries no "files"
            // key.
            string? packName = used.Count == 0 ? null : PackName(scenePath, used);
            string? packPath = packName is null ? null : Path.Combine(Folder, packName);
            // Pack names come from the sorted ids, so an existing file with the same name is
            // reused rather than written again.
            if (packPath is not null && !File.Exists(packPath))
                ShotFile.WriteAtomic(packPath, stream => WriteFiles(stream, used));

            // The "path" value is stored relative to the root when the image lies inside it.
            // "savedUtc" uses the round-trip "O" format that Pending parses back.
            JsonObject document = new()
            {
                ["schema"] = 2,
                ["path"] = StoredPath(image),
                ["savedUtc"] = DateTime.UtcNow.ToString("O"),
                ["scene"] = JsonNode.Parse(ShotFile.Serialize(scene))
            };
            if (packName is not null)
                document["files"] = packName;
            // The JSON is written as UTF-8 without a byte order mark.
            ShotFile.WriteAtomic(scenePath, new UTF8Encoding(false).GetBytes(document.ToJsonString()));

            // Deletes packs left by earlier id sets for the same stem. The current pack is spared,
            // matched without regard to case.
            foreach (string leftover in PacksOf(scenePath).Where(path =>
                         !string.Equals(path, packPath, StringComparison.OrdinalIgnoreCase)))
                Delete(leftover);

            lock (_gate)
            {
                // The files were written while _gate was not held. If Drop or Unwatch ran in the
                // meantime, or the session became clean, the set just written is deleted and the
                // flush reports nothing.
                if (generation != _generation.GetValueOrDefault(session) ||
                    !_watched.ContainsKey(session) || !session.Dirty)
                {
                    DeleteSet(scenePath, basePath);
                    return null;
                }
                // When the image path changed, the scene path changes with it, so the old set
                // under the previous name is removed.
                if (before.Scene is not null && before.Scene != scenePath)
                    DeleteSet(before.Scene, before.Base);
                _written[session] = (scenePath, basePath);
                return scenePath;
            }
        }
    }

    /// <summary>바뀐 편집을 모두 지금 쓴다 · 실패는 <see cref="Failed"/>로 알린다 ·
    /// 전부 완료했을 때만 true.</summary>
    public bool TryFlushAll()
    {
        // The keys are copied under the lock and flushed outside it, so Flush can take _io and
        // then _gate without deadlocking against callers holding _gate.
        ShotSession[] watched;
        lock (_gate) watched = [.. _watched.Keys];
        bool all = true;
        // Only dirty sessions are flushed. Any exception makes the result false while the loop
        // continues with the remaining sessions.
        foreach (ShotSession session in watched.Where(s => s.Dirty))
        {
            try { Flush(session); }
            catch (Exception ex) when (ex is not StackOverflowException)
            {
                // 핸들러의 실패가 다른 편집의 보호 기회를 막지 않는다.
                all = false;
                try { Failed?.Invoke(ex); } catch (Exception) { }
            }
        }
        return all;
    }

    /// <summary>보호하는 편집을 모두 지금 쓰거나 지운다 · 실패는 <see cref="Failed"/>로 알린다.</summary>
    public void FlushAll()
    {
        // Unlike TryFlushAll, clean sessions are included too, so their stale copies are deleted.
        ShotSession[] watched;
        lock (_gate) watched = [.. _watched.Keys];
        foreach (ShotSession session in watched)
            FlushQuietly(session);
    }

    /// <summary>
    /// A swallowing wrapper around Flush for timer callbacks and FlushAll; exceptions thrown by
    /// Failed handlers are discarded as well.
    /// </summary>
    private void FlushQuietly(ShotSession session)
    {
        try
        {
            Flush(session);
        }
        catch (Exception ex) when (ex is not StackOverflowException)
        {
            // 던지지 않고 신호만 남긴다 · 핸들러의 실패도 삼킨다.
            try { Failed?.Invoke(ex); } catch (Exception) { }
        }
    }

    /// <summary>『길이 4바이트 · 파일 머리(<see cref="ShotFile.PackFileHead"/>) · 바이트』를 차례로
    /// 쓴다 · 앞에서부터 한 조각씩 읽을 수 있는 형식이다.</summary>
    private static void WriteFiles(Stream output, IEnumerable<ShotImageFile> files)
    {
        // Each record is a 4-byte big-endian length that counts the head and the data but not the
        // length field itself. For example, a 20-byte head with 1000 data bytes writes 00 00 03 FC
        // and then 1020 bytes.
        Span<byte> length = stackalloc byte[4];
        foreach (ShotImageFile file in files)
        {
            byte[] head = ShotFile.PackFileHead(file);
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)(head.Length + file.Bytes.Length));
            output.Write(length);
            output.Write(head);
            output.Write(file.Bytes);
        }
    }

    /// <summary>파일 묶음을 한 조각씩 읽는다 · 도중에 끊긴 조각은 떼어 두고 받은 만큼 돌려준다.</summary>
    private static Dictionary<string, ShotImageFile> ReadFiles(string path)
    {
        // A missing pack yields an empty dictionary. If two records share an id, the later one
        // wins.
        Dictionary<string, ShotImageFile> files = [];
        if (!File.Exists(path))
            return files;
        using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> length = stackalloc byte[4];
        while (input.Position < input.Length)
        {
            // A short length prefix means the pack was cut off, so reading stops and the records
            // already read are kept.
            if (input.ReadAtLeast(length, 4, throwOnEndOfStream: false) < 4)
                break;
            uint size = BinaryPrimitives.ReadUInt32BigEndian(length);
            // A zero size, or one larger than the bytes left, ends the loop, which also keeps
            // ReadExactly from running past the end.
            if (size == 0 || size > input.Length - input.Position)
                break;
            byte[] record = new byte[(int)size];
            input.ReadExactly(record);
            // Records that UnpackFile rejects are skipped, and reading moves on to the next
            // record.
            if (ShotFile.UnpackFile(record) is { } file)
                files[file.Id] = file;
        }
        return files;
    }

    /// <summary>
    /// Deletes the scene and base files plus every pack sharing the scene's stem. Files that are
    /// missing or locked are passed over silently by Delete.
    /// </summary>
    private static void DeleteSet(string scenePath, string basePath)
    {
        Delete(scenePath);
        Delete(basePath);
        foreach (string pack in PacksOf(scenePath))
            Delete(pack);
    }

    /// <summary>보호를 해제하고 이미 남긴 비상 사본도 지운다(정상 저장 종료).</summary>
    public void Unwatch(ShotSession session)
    {
        // Everything runs under _gate, so a timer callback that flushes afterwards finds the
        // session unwatched and returns null.
        lock (_gate)
        {
            if (_timers.Remove(session, out Timer? pending)) pending.Dispose();
            if (_written.Remove(session, out (string? Scene, string Base) before))
                DeleteSet(before.Scene, before.Base);
            if (_watched.Remove(session, out Hooks? hooks))
            {
                session.Changed -= hooks.Changed;
                session.Saved -= hooks.Saved;
            }
            _generation.Remove(session);
        }
    }

    /// <summary>비상 사본을 지우고(명시 저장 완료) <paramref name="keepWatching"/>이 true이면 보호를
    /// 유지한다 · 기본(false)은 보호도 해제한다.</summary>
    public void Drop(ShotSession session, bool keepWatching = false)
    {
        // Incrementing the generation first means any flush that is already writing deletes its
        // own output at its final check.
        lock (_gate)
        {
            _generation[session] = _generation.GetValueOrDefault(session) + 1;
            if (_timers.Remove(session, out Timer? pending)) pending.Dispose();
            if (_written.Remove(session, out (string? Scene, string Base) before))
                DeleteSet(before.Scene, before.Base);
            // Also deletes the set derived from the current path, in case a flush wrote it without
            // recording it yet.
            if (session.Path is { } image)
            {
                (string scenePath, string basePath) = PathsFor(image);
                DeleteSet(scenePath, basePath);
            }
            // With keepWatching, the hooks and the generation counter stay in place, so later
            // edits are protected again.
            if (!keepWatching && _watched.Remove(session, out Hooks? hooks))
            {
                session.Changed -= hooks.Changed;
                session.Saved -= hooks.Saved;
                _generation.Remove(session);
            }
        }
    }

    /// <summary>
    /// One recoverable copy. ImagePath is the resolved original image, and FilesPath is null when
    /// the scene has no pack.
    /// </summary>
    public sealed record Entry(string ScenePath, string BasePath, string ImagePath,
        DateTime SavedUtc, string? FilesPath = null);

    /// <summary>
    /// Keeps the exact delegates that were subscribed, so they can be unsubscribed later.
    /// </summary>
    private sealed record Hooks(Action<ShotChange> Changed, Action Saved);

    /// <summary>정상 종료되지 않은 편집을 남김 시각의 최신순으로 돌려준다.</summary>
    public IReadOnlyList<Entry> Pending()
    {
        // Returns an empty list when the folder does not exist. Otherwise it first clears stale
        // temporary and orphaned files.
        List<Entry> entries = [];
        if (!Directory.Exists(Folder)) return entries;
        DeleteStaleTemps();
        foreach (FileInfo scene in new DirectoryInfo(Folder).EnumerateFiles("*" + SceneExtension))
        {
            string basePath = scene.FullName[..^SceneExtension.Length] + BaseExtension;
            try
            {
                // A scene without its base PNG is skipped but kept. A zero-length base, a JSON
                // value that is not an object, or an empty "path" makes the whole set get deleted.
                if (!File.Exists(basePath)) continue;
                if (new FileInfo(basePath).Length == 0)
                {
                    DeleteSet(scene.FullName, basePath);
                    continue;
                }
                if (JsonNode.Parse(File.ReadAllText(scene.FullName, Encoding.UTF8)) is not JsonObject document)
                {
                    DeleteSet(scene.FullName, basePath);
                    continue;
                }
                string? stored = Text(document["path"]);
                if (string.IsNullOrEmpty(stored))
                {
                    DeleteSet(scene.FullName, basePath);
                    continue;
                }
                // If "savedUtc" is missing or unparseable, Text yields null or TryParse fails, and
                // the file's last write time is used instead.
                DateTime saved = DateTime.TryParse(
                    Text(document["savedUtc"]),
                    null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime parsed)
                    ? parsed : scene.LastWriteTimeUtc;
                entries.Add(new Entry(scene.FullName, basePath, ResolvePath(stored), saved,
                    PackPath(scene.FullName, document)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 잠겼거나 닿지 않는 사본은 지우지 않고 건너뛴다.
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException
                                           or ArgumentException or NotSupportedException)
            {
                DeleteSet(scene.FullName, basePath);
                // 읽지 못하는 사본은 남기지 않는다.
            }
        }
        // The newest copies come first.
        return [.. entries.OrderByDescending(e => e.SavedUtc)];
    }

    /// <summary>
    /// Deletes temporary files whose names start with a dot and end in ".tmp", and base or pack
    /// files whose scene file is gone, but only those older than one hour. Access errors end the
    /// cleanup quietly.
    /// </summary>
    private void DeleteStaleTemps()
    {
        // 쓰는 중일 수 있는 파일은 건드리지 않도록 1시간 넘게 지난 것만, 파일별로 판단한다.
        static bool Old(FileInfo file) => DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromHours(1);
        try
        {
            DirectoryInfo folder = new(Folder);
            foreach (FileInfo file in folder.EnumerateFiles(".*.tmp"))
                if (Old(file)) Delete(file.FullName);
            foreach (FileInfo file in folder.EnumerateFiles("*" + BaseExtension)
                         .Concat(folder.EnumerateFiles("*" + FilesExtension)))
            {
                // 짝이 되는 장면 파일이 없는 바탕 그림과 파일 묶음은 정리한다.
                string scenePath = (file.FullName.EndsWith(BaseExtension, StringComparison.OrdinalIgnoreCase)
                    ? file.FullName[..^BaseExtension.Length]
                    : Path.ChangeExtension(file.FullName[..^FilesExtension.Length], null)) + SceneExtension;
                // The scene path is derived by name: "x.shot.png" maps to "x.shot.json", and
                // "x.ab12cd34.shot.files" loses ".shot.files" and then ".ab12cd34", which also
                // gives "x.shot.json".
                if (Old(file) && !File.Exists(scenePath))
                    Delete(file.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>되살린 세션을 돌려준다 · 되살린 세션도 곧바로 보호한다.</summary>
    /// <remarks>장면이나 바탕 그림을 읽지 못하는 형식이면 <see cref="InvalidDataException"/>을 던진다 ·
    /// 사본은 지우지 않는다.</remarks>
    public ShotSession Restore(Entry entry)
    {
        // The "files" value is either a pack name or an array of base64 records. Records from the
        // array override pack records with the same id. JSON, base64 and state errors are
        // rewrapped as InvalidDataException, while IO errors pass through unchanged.
        ShotScene recovered;
        byte[] basePng;
        try
        {
            JsonObject document = JsonNode.Parse(File.ReadAllText(entry.ScenePath, Encoding.UTF8))
                as JsonObject ?? throw new InvalidDataException("비상 저장본이 객체가 아니다");
            string? packPath = PackPath(entry.ScenePath, document);
            Dictionary<string, ShotImageFile> files = packPath is null
                ? [] : ReadFiles(packPath);
            if (document["files"] is JsonArray embedded)
                foreach (JsonNode? node in embedded)
                    // 파일을 base64 배열로 장면에 직접 담은 사본도 읽는다.
                    if (node is JsonValue value && value.TryGetValue(out string? packed) &&
                        ShotFile.UnpackFile(Convert.FromBase64String(packed)) is { } file)
                        files[file.Id] = file;
            string payload = document["scene"]?.ToJsonString()
                ?? throw new InvalidDataException("비상 저장본에 장면이 없다");
            recovered = ShotFile.Deserialize(payload, files);
            basePng = File.ReadAllBytes(entry.BasePath);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // 파싱 실패는 한 가지 예외 형식으로 감춰 알린다.
            throw new InvalidDataException("비상 저장본을 읽지 못했다 · " + ex.Message, ex);
        }

        // The base image must be a PNG whose size matches the recovered scene's base size, or the
        // restore is refused.
        if (!PngChunks.IsPng(basePng))
            throw new InvalidDataException("비상 저장본의 바탕 그림이 PNG 가 아니거나 장면과 크기가 다르다");
        (int width, int height) = PngChunks.Size(basePng);
        if (width != recovered.BaseWidth || height != recovered.BaseHeight)
            throw new InvalidDataException("비상 저장본의 바탕 그림이 PNG 가 아니거나 장면과 크기가 다르다");

        // 원본 파일에 든 바탕 그림이 비상 그림과 같을 때만 그 장면을 이어받고,
        // 아니면 빈 장면에서 시작한다.
        ShotScene restoredScene = ShotScene.Empty(recovered.BaseWidth, recovered.BaseHeight);
        try
        {
            // Read or format errors on the original image are ignored, and the restore then starts
            // from the empty scene.
            if (File.Exists(entry.ImagePath) &&
                ShotFile.Extract(File.ReadAllBytes(entry.ImagePath)) is { } embedded &&
                embedded.BasePng.AsSpan().SequenceEqual(basePng))
                restoredScene = embedded.Scene;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException) { }

        ShotSession session = new(restoredScene, basePng, entry.ImagePath);
        // 되살린 장면은 편집 한 번으로 얹는다.
        session.Do(_ => recovered with { }, ShotCapture.Immediately, null);
        // Records the files being restored from, so the next flush or drop of this session
        // replaces or deletes them.
        lock (_gate) _written[session] = (entry.ScenePath, entry.BasePath);
        // 되살린 세션도 곧바로 보호한다 · 되살리고 저장하지 않은 사이의 고장에 또 잃지 않게.
        Watch(session);
        return session;
    }

    /// <summary>
    /// Returns only JSON string values; arrays, objects, numbers and null give null, which is why
    /// an embedded "files" array yields no pack path.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    /// <summary>
    /// Accepts only a bare file name ending in ".shot.files" and resolves it beside the scene file,
    /// so a stored name cannot point into another directory.
    /// </summary>
    private static string? PackPath(string scenePath, JsonObject document)
    {
        string? name = Text(document["files"]);
        if (name is null || name.Length == 0 || Path.GetFileName(name) != name ||
            !name.EndsWith(FilesExtension, StringComparison.OrdinalIgnoreCase))
            return null;
        return Path.Combine(Path.GetDirectoryName(scenePath) ?? "", name);
    }

    /// <summary>비상 사본 한 묶음을 지운다.</summary>
    public static void Delete(Entry entry) => DeleteSet(entry.ScenePath, entry.BasePath);

    /// <summary>그림 경로에 짝지을 비상 사본 경로들이다.</summary>
    public (string Scene, string Base) PathsFor(string image)
    {
        // 이름이 같아도 전체 경로에서 얻은 짧은 색인이 붙어 갈린다.
        string hint = new(Path.GetFileNameWithoutExtension(Path.GetFullPath(image))
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // The index is the first 8 hex digits of the SHA-1 of the lowercased full path. For
        // example, "C:\a\shot.png" and "C:\b\shot.png" share the hint "shot" but get different
        // indexes, while paths that differ only in case map to the same copy.
        string index = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(image).ToLowerInvariant())))[..8];
        string stem = Path.Combine(Folder, hint + "-" + index);
        return (stem + SceneExtension, stem + BaseExtension);
    }

    /// <summary>
    /// Inside the root, the image is stored relative to it; for example, root "C:\w" and image
    /// "C:\w\a\b.png" give "a\b.png". A path outside the root, one beginning with "..", or one on
    /// another drive keeps its full path.
    /// </summary>
    private string StoredPath(string image)
    {
        string full = Path.GetFullPath(image);
        string relative = Path.GetRelativePath(_root(), full);
        return !Path.IsPathRooted(relative) && !relative.StartsWith("..", StringComparison.Ordinal)
            ? relative : full;
    }

    /// <summary>
    /// The inverse of StoredPath: relative paths are joined to the current root and rooted paths
    /// are returned as they are.
    /// </summary>
    private string ResolvePath(string stored) =>
        Path.IsPathRooted(stored) ? stored : Path.GetFullPath(Path.Combine(_root(), stored));

    /// <summary>
    /// A missing file is ignored, and IO or access errors are swallowed, so cleanup never
    /// interrupts its callers.
    /// </summary>
    private static void Delete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 사본이 지워지지 않아도 처리는 멈추지 않는다.
        }
    }
}
