using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EVRARO.Shot;

/// <summary>
/// 보드 파일과 보드의 저장. 보드는 편집 중인 세션이고, 파일이 되는 건 저장할 때다
/// </summary>
public static class ShotBoards
{
    public static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>자동 이름의 앞말. 이름이 바뀌어도 보드는 시각으로 고른다 — 수정 시각이 이름보다 정직하다</summary>
    public const string Prefix = "보드 ";

    public const string Extension = ".axb";

    /// <summary>보드 파일에 담는 미리보기 그림의 픽셀 수 상한 · 수만 px 판이 그림 하나로 몇백 MB 가 되는 걸 막는다</summary>
    public const double MaxPreviewPixels = 2_500_000;

    /// <summary>내보낸 파일 하나의 픽셀 수 상한 · 256MB RGBA · 바탕 그림이 있으면 줄이지 않는다</summary>
    public const double MaxExportPixels = 64_000_000;

    /// <summary>열린 보드마다의 변화 수신</summary>
    private static readonly Dictionary<ShotSession, Action<ShotChange>> Watched = [];

    /// <summary>지금 쓰는 중인 보드 · 저장이 겹치지 않게 한다</summary>
    private static readonly Dictionary<ShotSession, Task> Writing = [];

    /// <summary>
    /// 보드마다의 보는 자리 · 보드는 EVRARO.Shot의 것이라 UI 상태를 들지 못해 여기서 든다 — 다시 열었을 때 자리를 돌려준다
    /// </summary>
    private static readonly Dictionary<ShotSession, View> Views = [];

    /// <summary>보드의 보이는 자리 · 가운데, 배율, 창 크기</summary>
    public readonly record struct View(Vec2 Center, double Zoom, double Width, double Height);

    /// <summary>보드의 읽기 결과 · 읽으며 나온 문제는 창이 보여준다</summary>
    public sealed record BoardRead(string Path, ShotScene Scene, (long Size, DateTime Time)? Stamp, IReadOnlyList<string> Problems);

    public static bool IsBoardFile(string path) => IsAxb(path) || IsLegacyBoard(path);

    public static bool IsAxb(string path) => string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>옛 보드 — 이름이 보드 붙임말로 시작하는 .png · 붙여넣은 그림과 구분 짓는 건 이름뿐이다</summary>
    public static bool IsLegacyBoard(string path) =>
        Path.GetFileName(path).StartsWith(Prefix, StringComparison.Ordinal)
        && string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>보드의 .axb 자리 · 마이그레이션이 나왔던 PNG를 옮겨 쓸 자리</summary>
    public static string AxbPathOf(string legacy) => Path.ChangeExtension(legacy, Extension);

    /// <summary>고른 폴더 바로 아래의 보드 · 새것·옛것을 합쳐 수정 시각 순</summary>
    public static IReadOnlyList<FileInfo> List(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return [];
            return Boards(new DirectoryInfo(folder).EnumerateFiles());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>보드 이름 규칙을 한 데서 고른다 — .axb는 전부, 옛 보드는 같은 줄기의 .axb가 없을 때만 · 수정 시각 순</summary>
    public static IReadOnlyList<FileInfo> Boards(IEnumerable<FileInfo> files)
    {
        var boards = files.Where(f => IsBoardFile(f.Name)).ToList();
        var axb = boards.Where(f => IsAxb(f.FullName))
                        .Select(static f => f.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var shown = new List<FileInfo>();

        // An old PNG is listed only when no .axb with the same stem exists, so a migrated board
        // does not appear twice.
        shown.AddRange(from f in boards
                       where IsAxb(f.Name) || !axb.Contains(AxbPathOf(f.FullName))
                       orderby f.LastWriteTimeUtc descending
                       select f);

        return shown.AsReadOnly();
    }

    /// <summary>폴더 안의 빈 자리 — 같은 이름의 파일이 있거나 열려 있으면 (2), (3)… 을 붙인다</summary>
    public static string FreePath(string folder, string stem)
    {
        var path = Path.Combine(folder, stem + Extension);
        var n = 2;
        while (File.Exists(path) || ShotWorkspace.Find(path) != null) path = Path.Combine(folder, $"{stem} ({n++}){Extension}");
        return path;
    }

    /// <summary>새 보드 · 빈 판에 시각 이름을 단 세션 — 파일은 자리만 차지하고 만들어지는 건 첫 저장이다</summary>
    public static ShotSession Create(string folder)
    {
        // The timestamp name uses hyphens instead of colons because colons are not allowed in
        // Windows file names.
        var s = new ShotSession(ShotScene.Board(), [], FreePath(folder, Prefix + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")));
        ShotWorkspace.Keep(s);
        Watch(s);
        return s;
    }

    /// <summary>보드 파일 하나를 연다 · .axb면 장면, 옛 PNG면 그 장면에서 시작해 .axb로 옮겨 쓴다</summary>
    public static ShotSession Open(string path, List<string>? problems = null) =>
        Opened(path) ?? Adopt(ReadBoard(path), problems);

    /// <summary>열린 보드 — 이름이 옛 PNG인데 같은 줄기의 .axb 보드가 이미 열려 있으면 그 세션이다(두 판을 갖지 않는다)</summary>
    public static ShotSession? Opened(string path)
    {
        var exists = ShotWorkspace.Find(path);
        if (exists != null) { Watch(exists); return exists; }
        if (!IsAxb(path))
        {
            var axb = ShotWorkspace.Find(AxbPathOf(path));
            if (axb != null) { Watch(axb); return axb; }
        }
        return null;
    }

    /// <summary>보드의 장면을 읽는다 · 옛 PNG도 읽는다 — 같은 줄기의 .axb가 있으면 그쪽을 읽는다</summary>
    public static BoardRead ReadBoard(string path)
    {
        // If a .axb file with the same stem already exists, it takes precedence over the old PNG
        // and is what gets read.
        if (!IsAxb(path) && File.Exists(AxbPathOf(path))) path = AxbPathOf(path);          // 옛 보드 · .axb가 따라왔으면 그게 진짜
        var stamp = ShotFile.Stamp(path);
        var bytes = File.ReadAllBytes(path);
        var embedded = ShotFile.Extract(bytes);
        // A PNG that carries this program's chunks but cannot be decoded is reported as damaged or
        // from a newer format, not as "not a board".
        if (embedded == null && ShotFile.HasOurChunks(bytes))
            throw new InvalidDataException("보드를 읽지 못했습니다(깨졌거나 새 판에서 저장한 파일) · " + Path.GetFileName(path));
        if (embedded == null || !embedded.Scene.IsBoard)
            throw new InvalidDataException("보드 파일이 아닙니다 · " + Path.GetFileName(path));
        return new BoardRead(path, embedded.Scene, stamp, embedded.Problems);
    }

    /// <summary>읽은 보드를 세션으로 · 같은 위치를 또 고르면 새 세션을 만들지 않는다(두 세션은 두 판을 뜻한다)</summary>
    public static ShotSession Adopt(BoardRead read, List<string>? problems = null)
    {
        // Checked again here because ReadBoard may have changed the path to the .axb, which could
        // already be open.
        var opened = Opened(read.Path);
        if (opened != null) return opened;
        problems?.AddRange(read.Problems);
        // An old board never becomes a session at its PNG path; it is always rewritten as .axb.
        if (!IsAxb(read.Path)) return Migrate(read.Path, read.Scene, problems);             // 옛 보드 · 읽은 장면만 그대로다
        var s = new ShotSession(read.Scene, [], read.Path) { DiskStamp = read.Stamp };
        ShotWorkspace.Keep(s);
        Watch(s);
        return s;
    }

    /// <summary>마이그레이션 · 장면을 .axb로 저장하고 원본 PNG는 휴지통으로 보낸다 · 저장에 실패하면 원본을 두고 저장 안 된 보드로 남긴다</summary>
    private static ShotSession Migrate(string legacy, ShotScene scene, List<string>? problems)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(legacy)) ?? ".";
        // 같은 폴더에 줄기가 같은 .axb가 있어도 거기로 옮겨 쓰지 않는다 — 다른 보드를 덮어쓰게 된다
        var s = new ShotSession(scene, [], FreePath(folder, Path.GetFileNameWithoutExtension(legacy)));
        ShotWorkspace.Keep(s);
        Watch(s);
        // The PNG is sent to the recycle bin only after a successful save, so a failed save never
        // loses the original.
        if (!Save(s, out var problem))
        {
            // Marks the board unsaved so the automatic save tries again later.
            s.MarkUnsaved();
            problems?.Add("보드를 .axb 로 옮겨 쓰지 못했습니다 · " + problem);
            return s;
        }
        try
        {
            RecycleBin.Send(legacy);
            problems?.Add($"옛 PNG 보드를 {Path.GetFileName(s.Path)} 로 옮기고 PNG 는 휴지통으로 보냈습니다");
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        { problems?.Add($"보드를 {Path.GetFileName(s.Path)} 로 옮겼습니다 · 옛 PNG 는 지우지 못했습니다({ex.Message})"); }
        return s;
    }

    /// <summary>기억한 보드 → 폴더의 첫 보드 → 새 보드 순으로 현재 보드를 정한다 — 못 읽은 보드는 문제로 남기고 넘어간다</summary>
    public static ShotSession CurrentOrNew(string folder, string? last, List<string>? problems = null)
    {
        if (last != null)
        {
            var exists = ShotWorkspace.Find(last);
            if (exists != null) { Watch(exists); return exists; }
            if (File.Exists(last) || File.Exists(AxbPathOf(last)))
            {
                // Open may fail on the remembered board; the error is recorded and the search
                // moves on to the folder.
                try { return Open(last, problems); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                { problems?.Add(ex.Message); }
            }
        }
        // 읽히지 않는 보드는 넘어간다 — 처음에 띄우는 보드에서 실패하면 만들기 자체가 막힌다
        foreach (var file in List(folder))
            try { return Open(file.FullName, problems); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        // Reached only when no board could be read, including when the folder is empty or missing.
        return Create(folder);
    }

    /// <summary>세션을 만들지 않고 현재 보드를 읽는다 · 기억한 보드 → 폴더의 첫 보드 순 · 읽히지 않는 보드는 넘어가고,
    /// 읽을 보드가 없으면 <c>null</c></summary>
    public static BoardRead? ReadCurrent(string folder, string? last, List<string>? problems = null)
    {
        if (last != null && (File.Exists(last) || File.Exists(AxbPathOf(last))))
            try { return ReadBoard(last); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OutOfMemoryException)
            { problems?.Add(ex.Message); }
        foreach (var file in List(folder))
            try { return ReadBoard(file.FullName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OutOfMemoryException) { }
        return null;
    }

    /// <summary>보드가 바뀌면(편집·이름 바꾸기) 지연 저장 예약</summary>
    private static void Watch(ShotSession session)
    {
        // Without this check, a board that is opened again would subscribe twice and schedule
        // duplicate saves.
        if (Watched.ContainsKey(session)) return;
        // Only dirty changes schedule a save; the handler is stored so that Forget can unsubscribe
        // this exact delegate.
        var handler = (ShotChange _) => { if (session.Dirty) SaveSoon(); };
        Watched[session] = handler;
        session.Changed += handler;
    }

    /// <summary>
    /// Compares full paths ignoring case, so relative paths and paths with different letter case
    /// still find the same session.
    /// </summary>
    private static ShotSession? Watching(string path) =>
        Watched.Keys.FirstOrDefault(s => s.Path is { } p
                                      && string.Equals(Path.GetFullPath(p), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>쓰는 중인 저장이 있으면 끝날 때까지 기다린다 — 다른 기록이 섞여 살아남지 않는다(보드를 '열지' 않아도 호출)</summary>
    public static void WaitWrites(string path)
    {
        if (Watching(path) is { } session && Writing.GetValueOrDefault(session) is { } task)
            try { task.Wait(); } catch (AggregateException) { }
    }

    /// <summary>보드를 관심 밖으로 빼 다시는 저장하지 않게 — 그 보드의 저장까지 기다린 다음이라
    /// 옮겨진 파일에 저장이 기록을 더하지 않는다</summary>
    public static void Forget(string path)
    {
        if (Watching(path) is not { } session) return;
        // Waits for the write before removing the board, so that a finished write cannot add
        // anything to a file that has since moved.
        WaitWrites(path);
        session.Changed -= Watched[session];
        Watched.Remove(session);
        Writing.Remove(session);
        Views.Remove(session);
    }

    /// <summary>쓰는 중인 저장을 모두 기다리고, 바뀐 보드가 남았으면 지연 저장을 다시 예약한다</summary>
    public static void WaitAll()
    {
        _timer?.Stop();
        foreach (var task in Writing.Values.ToList())
            try { task.Wait(); } catch (AggregateException) { }
        // Waiting may leave boards dirty while the timer is stopped; this schedules them again so
        // they are not lost.
        if (Watched.Keys.Any(s => s.Dirty)) SaveSoon();
    }

    private static DispatcherTimer? _timer;

    private static void SaveSoon()
    {
        // With no application dispatcher, for example during shutdown or outside WPF, no delayed
        // save is scheduled.
        if (Application.Current?.Dispatcher is not { } app) return;
        // The timer is created once on the application dispatcher and reused, so each new edit
        // pushes the save back by SaveDelay.
        _timer ??= new DispatcherTimer(SaveDelay, DispatcherPriority.Background, (_, _) =>
        {
            // The timer stops itself so that it fires once per burst and not every two seconds.
            _timer!.Stop();
            SaveDirtyAsync();
        }, app) { IsEnabled = false };
        // Stopping and then starting the timer resets the delay, so a burst of edits is saved only
        // once.
        _timer.Stop();
        _timer.Start();
    }

    private static void SaveDirtyAsync()
    {
        foreach (var s in Watched.Keys.Where(s => s.Dirty).ToList()) SaveAsync(s);
    }

    /// <summary>보드를 백그라운드에서 적는다 · 보드의 사본으로 적어 적는 도중의 편집이 파일을 안 맞게 하지 않는다</summary>
    public static Task SaveAsync(ShotSession session)
    {
        if (session.Path is not { } path) return Task.CompletedTask;
        // The scene is captured here and passed down; Finish compares it by reference to decide
        // whether an edit arrived while it was being written.
        var scene = session.Scene;                    // 기록 시점의 사본 — 편집이 인코딩 도중 파일을 안 맞게 하지 않는다
        BitmapSource image;
        try { image = Preview(scene); }
        catch (Exception ex) { Report(session, ex.Message); return Task.CompletedTask; }
        var app = Dispatcher.CurrentDispatcher;
        // Chains this write after the previous write of the same board, so two writes never run on
        // one file at the same time.
        var task = Writing.GetValueOrDefault(session, Task.CompletedTask).ContinueWith(
            _ => Write(session, path, scene, image),
            TaskScheduler.Default)
            .ContinueWith(done =>
            {
                var problem = done.Exception?.GetBaseException().Message;
                // Reading Result on a faulted task would throw, so on failure the target is null
                // and only the problem message is passed on.
                var target = done.IsFaulted ? null : done.Result;
                // Finish touches the timers and the events, so it goes back to the dispatcher
                // thread that started the save.
                app.BeginInvoke(() => Finish(session, scene, problem, target));
            }, TaskScheduler.Default);
        Writing[session] = task;
        return task;
    }

    /// <summary>보드를 지금 적는다 · 닫을 때와 전환할 때</summary>
    public static bool Save(ShotSession session, out string? problem)
    {
        problem = null;
        if (session.Path is not { } path) return false;
        // Waits for a background write first, so this synchronous write lands last and is not
        // overwritten by older content.
        if (Writing.GetValueOrDefault(session) is { } pending)   // 예약된 저장이 먼저 끝나게 · 같은 파일에 겹쳐 쓰지 않는다
            try { pending.Wait(); } catch (AggregateException) { }
        var scene = session.Scene;
        string target;
        try { target = Write(session, path, scene, Preview(scene)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidDataException or ArgumentException or InvalidOperationException
                                       or OutOfMemoryException or System.Runtime.InteropServices.ExternalException)
        {
            // 그림 인코딩의 OOM·파일 오류를 보드 하나의 일로 잡는다 — 창을 끌고 가지 않게
            problem = ex.Message;
            Report(session, problem);                            // 창이 보여주도록 알린다
            return false;
        }
        // Finish also runs on success, so path changes and the saved mark work the same way as on
        // the background path.
        Finish(session, scene, problem, target);
        return true;
    }

    /// <summary>바뀐 보드를 모두 적는다 · 끝낼 때 · 쓰는 중인 저장은 끝날 때까지 기다린다</summary>
    public static void FlushAll()
    {
        _timer?.Stop();                                          // 곧바로 적는다 · 남은 타이머가 같은 보드를 또 쓰지 않게
        // Boards that are not dirty but are still writing are included, so nothing is left half
        // written when the program exits.
        foreach (var s in Watched.Keys.Where(s => s.Dirty || Writing.ContainsKey(s)).ToList())
            if (s.Dirty) Save(s, out _);
            else try { Writing[s].Wait(); } catch (AggregateException) { }
    }

    /// <summary>보드의 그림 · 픽셀 수를 <see cref="MaxPreviewPixels"/> 안으로 줄인다</summary>
    public static BitmapSource Preview(ShotScene scene) =>
        ShotPainter.Render(scene, null, scale: ShotPainter.FitScale(scene.Frame, MaxPreviewPixels));

    /// <summary>보드를 .axb로 쓴다 · 원자적으로 갈아 끼우고, 실제로 적은 자리를 돌려준다</summary>
    private static string Write(ShotSession session, string path, ShotScene scene, BitmapSource image)
    {
        // 보드가 든 폴더가 사라졌으면 적지 않는다 — 작업 폴더만은 예외다
        var parent = Path.GetDirectoryName(path);
        // A parent folder that is missing counts as moved or deleted, except for the workspace
        // folder itself, which is still written to.
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent)
            && !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)),
                              Path.TrimEndingDirectorySeparator(Path.GetFullPath(ShotWorkspace.Folder)), StringComparison.OrdinalIgnoreCase))
            throw new IOException("보드가 든 폴더가 옮겨졌거나 지워졌습니다");
        var png = ShotPainter.EncodePng(image);
        var target = session.WriteTarget(path);                  // 새로 적는 자리
        ShotFile.WriteAtomic(target, stream =>
        {
            ShotFile.EmbedTo(stream, png, scene);
        });
        // The stamp is taken from the file actually written, which may not be session.Path.
        session.DiskStamp = ShotFile.Stamp(target);              // 적은 파일의 크기·시각을 기억한다
        return target;
    }

    /// <summary>바뀐 채 저장되지 않은 보드가 있는가</summary>
    public static bool AnyDirty => Watched.Keys.Any(s => s.Dirty);

    /// <summary>저장된 자리 바뀜 알림 — 창이 연 파일 경로를 손본다. 파일은 .axb로 나온다</summary>
    public static event Action<ShotSession, string>? Diverted;

    /// <summary>저장 마무리 · 자리가 바뀌었으면 알리고, 그 사이 장면이 바뀌지 않았으면 저장됨으로 표시한다 · 실패하면 잠시 뒤 다시 적어 본다.
    /// target이 <c>null</c>이면 자리가 바뀌지 않았다</summary>
    private static void Finish(ShotSession session, ShotScene scene, string? problem, string? target = null)
    {
        // The writer may have put the file somewhere other than session.Path; this is only passed
        // on when the two paths really differ, ignoring case.
        if (target != null && session.Path is { } from && !string.Equals(from, target, StringComparison.OrdinalIgnoreCase))
        {
            ShotWorkspace.Moved(from, target);                   // 같은 보드가 두 세션이 되지 않게
            Diverted?.Invoke(session, target);                   // 창에 바뀐 자리를 알린다
        }
        // An edit made during the write has replaced session.Scene, so the board stays dirty and
        // is written again.
        if (problem == null && ReferenceEquals(session.Scene, scene)) session.MarkSaved();
        if (problem != null)
        {
            CrashGuard.Log("shot-board-save", new IOException(problem));
            // 잠시 뒤 다시 적어 본다 — 보드가 파일과 어긋난 채 끝나지 않게
            _retry ??= new DispatcherTimer(RetryDelay, DispatcherPriority.Background, (_, _) => { _retry!.Stop(); SaveDirtyAsync(); },
                                           Dispatcher.CurrentDispatcher);
            _retry.Stop(); _retry.Start();
        }
        Saved?.Invoke(session, problem);
    }

    private static DispatcherTimer? _retry;

    /// <summary>저장을 시작하지 못한 실패 — 창이 보여주도록 Saved로 돌린다</summary>
    private static void Report(ShotSession session, string problem) => Saved?.Invoke(session, problem);

    public static event Action<ShotSession, string?>? Saved;

    /// <summary>장면을 PNG·JPEG로 내보낸다 · 바탕 그림이 있으면 그 위에 그린다 · 내보낸 그림의 크기를 돌려준다</summary>
    public static (int Width, int Height) Export(ShotScene scene, BitmapSource? baseImage, string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg"))
            throw new ArgumentException("내보낼 수 없는 형식입니다 · " + ext);
        // 바탕 그림이 있으면 그 해상도 그대로, 없으면 MaxExportPixels 안으로 줄인다
        var image = ShotPainter.Render(scene, baseImage, scale: baseImage is null ? ShotPainter.FitScale(scene.Frame, MaxExportPixels) : 1);
        var bytes = ext == ".png" ? ShotPainter.EncodePng(image) : EncodeJpeg(image);
        ShotFile.WriteAtomic(path, bytes);
        return (image.PixelWidth, image.PixelHeight);
    }

    /// <summary>JPEG는 투명을 검정으로 그린다 · 흰 배경 위에 펴 넣는다</summary>
    private static byte[] EncodeJpeg(BitmapSource image)
    {
        // Quality 95 out of 100.
        var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        encoder.Frames.Add(BitmapFrame.Create(
            new FormatConvertedBitmap(OnWhite(image), PixelFormats.Bgr24, null, 0)));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>투명 픽셀 위에 흰 판을 펴 넣는다 · 전부 불투명하면 입력을 그대로 돌린다</summary>
    public static BitmapSource OnWhite(BitmapSource image)
    {
        // CopyPixels below reads four bytes per pixel, so any other pixel format is converted to
        // Pbgra32 first.
        var bgra = image.Format == PixelFormats.Pbgra32 ? image
            : new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        // Holds w*h pixels at once, so a very large image needs the whole buffer in memory.
        var pixels = new uint[w * h];
        bgra.CopyPixels(pixels, w * 4, 0);
        bool any = false;
        for (int i = 0; i < pixels.Length; i++)
        {
            // Reads the pixel as premultiplied BGRA with alpha in the top byte, so a fully opaque
            // pixel is left untouched.
            uint p = pixels[i]; uint a = p >> 24;
            if (a == 255) continue;
            // Because the channels are premultiplied, adding (255 - alpha) to each one lays white
            // under the pixel; for example, alpha 0 with colour 0 becomes 255, which is pure
            // white.
            uint white = 255 - a;               // 흰 판을 깔 비율(premultiplied)
            // The result is always opaque, and each channel is capped at 255 so a colour value
            // that is already high cannot overflow into the next channel.
            pixels[i] = 0xFF000000u
                | (uint)Math.Min(255, (p >> 16 & 0xff) + white) << 16
                | (uint)Math.Min(255, (p >> 8 & 0xff) + white) << 8
                | (uint)Math.Min(255, (p & 0xff) + white);
            any = true;
        }
        // Returns the caller's original image, not the converted one, so a fully opaque input is
        // never copied.
        if (!any) return image;
        var pad = BitmapSource.Create(w, h, image.DpiX, image.DpiY, PixelFormats.Pbgra32, null, pixels, w * 4);
        // Freezing the bitmap lets a background thread use it.
        pad.Freeze();
        return pad;
    }

    /// <summary>보드마다의 보는 자리 기억 · 메모리 안 전용 — 창을 다시 열어도 같은 자리로 돌아온다</summary>
    public static void RememberView(ShotSession session, View view) => Views[session] = view;
    public static View? ViewOf(ShotSession session) => Views.TryGetValue(session, out var v) ? v : null;

    /// <summary>그림을 보드에 넣는다 · 이미 가진 png가 있으면 다시 인코딩하지 않는다 · 보는 자리 가운데에, 보이는 창의 80% 안으로
    /// 맞춰 두고 고른다 · 넣은 요소의 id를 돌려준다</summary>
    public static string? AddImage(ShotSession board, BitmapSource image, out string? problem, byte[]? png = null)
    {
        var img = ShotEditor.PrepareImage(png ?? ShotPainter.EncodePng(image), out problem);
        if (img == null) return null;
        var view = ViewOf(board);
        // An empty board's Frame has no meaningful centre, so the origin is used instead.
        var center = view?.Center ?? (board.Scene.Elements.IsEmpty ? Vec2.Zero : board.Scene.Frame.Center);
        // The 80% limit is in board units: the window size is divided by the zoom. Without a view
        // or a width, the size is not limited.
        double maxW = view is { Width: > 0 } v ? v.Width * 0.8 / v.Zoom : double.MaxValue;
        double maxH = view is { Height: > 0 } h ? h.Height * 0.8 / h.Zoom : double.MaxValue;
        string? id = null;
        try
        {
            board.Do(scene =>
            {
                (scene, id) = ShotEdits.AddImage(scene, img, ShotGeometry.ImageBox(img, center, maxW, maxH));
                return scene;
            }, ShotCapture.Immediately);
        }
        catch (ArgumentException ex) { problem = ex.Message; return null; }   // 장면이 받지 못한 그림 — 문제로 돌린다
        if (id != null) board.Select([id]);                       // 넣은 그림을 고른다
        // Clears any warning that PrepareImage returned once the image has been placed
        // successfully.
        problem = null;
        return id;
    }

}
