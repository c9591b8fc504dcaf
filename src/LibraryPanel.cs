using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

/// <summary>
/// 라이브러리 패널 — 폴더와 그림·영상·보드를 한 트리로 보이고, 열기·이름 바꾸기·옮기기·복사·별점·휴지통·붙여 넣기를 한다.
/// 파일 일은 LibraryFiles, 기억은 LibraryState, 줄 모양은 FolderRows가 하고 여기서는 잇기만 한다.
/// </summary>
public sealed class LibraryPanel : DockPanel
{
    /// <summary>The stored thumbnail's long side, the ThumbCache's default stage.</summary>
    const int Stage = 256;

    static readonly string[] TreeSortNames = ["이름", "날짜", "크기", "종류", "직접 놓은 순서"];
    static readonly string[] SortKeyNames = ["날짜", "이름", "크기", "픽셀 수", "별점"];
    static readonly string[] KindLabels = ["그림", "영상", "보드"];

    readonly Action<string> _open;
    readonly Action<string> _notice;
    /// <summary>A file or folder was renamed or moved, from and to; the window follows it with what it has open.</summary>
    public event Action<string, string>? Moved;
    readonly LibraryState _state;
    readonly ThumbCache _thumbs;
    readonly ListBox _list = new() { SelectionMode = SelectionMode.Extended, AllowDrop = true };
    /// <summary>Small decoded thumbnails by key, so a rebuild does not read them again; null when none can be made.</summary>
    readonly Dictionary<string, ImageSource?> _shown = [];
    TreeViewOptions _tree = new();
    ShotViewOptions _view = new();
    LibraryScan? _scan;
    Dictionary<string, IReadOnlyList<FileInfo>> _files = [];
    CancellationTokenSource? _scanning, _thumbing;
    Point? _press;
    ListBoxItem? _keep;

    public LibraryPanel(string root, Action<string> open, Action<string> notice)
    {
        _open = open;
        _notice = notice;
        _state = new LibraryState(root);
        _state.Load();
        _state.EnsureMarker();
        _thumbs = new ThumbCache(root);
        _thumbs.DeleteFolder();
        _list.ContextMenu = new ContextMenu();
        _list.ContextMenuOpening += (_, _) => FillMenu(_list.ContextMenu);
        _list.KeyDown += OnKeyDown;
        _list.PreviewMouseLeftButtonDown += OnPress;
        _list.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // A plain click on one of several selected rows picks it alone once it is clear no drag follows.
            if (_keep is { } item) _list.SelectedItem = item;
            _keep = null;
            _press = null;
        };
        _list.PreviewMouseMove += OnMove;
        _list.DragOver += (_, e) =>
        {
            e.Effects = !e.Data.GetDataPresent(DataFormats.FileDrop) || ItemAt(e.OriginalSource) is null ? DragDropEffects.None
                : e.KeyStates.HasFlag(DragDropKeyStates.ControlKey) ? DragDropEffects.Copy : DragDropEffects.Move;
            e.Handled = true;
        };
        _list.Drop += OnDrop;
        Children.Add(_list);
        Refresh();
    }

    /// <summary>Scans the library again off the UI thread and shows the result.</summary>
    public void Refresh()
    {
        _scanning?.Cancel();
        var cancel = _scanning = new CancellationTokenSource();
        var kinds = _view.Kinds;
        var root = _state.Root;
        Task.Run(() =>
        {
            var scan = LibraryScan.Read(root, path => Listed(path, kinds), LibraryScan.Limit, cancel.Token);
            Dispatcher.InvokeAsync(() => { if (!cancel.IsCancellationRequested) Show(scan); });
        });
    }

    /// <summary>Saves the library state; the window calls it at exit.</summary>
    public void Save() => _state.Save();

    // 보드를 먼저 본다: 옛 보드는 .png라 그림으로 셀 뻔했다.
    static bool Listed(string path, IReadOnlySet<string> kinds) =>
        ShotBoards.IsBoardFile(path) ? kinds.Contains("canvas")
        : MediaFolders.IsListedVideo(path) ? kinds.Contains("video")
        : kinds.Contains("image") && MediaFolders.ListedImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    void Show(LibraryScan scan)
    {
        _scan = scan;
        _files = scan.Files.GroupBy(f => f.DirectoryName ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FileInfo>)g.ToList(), StringComparer.OrdinalIgnoreCase);
        // 처음 보는 라이브러리는 뭔가 든 폴더 사슬을 펼쳐 둔다.
        if (!_state.AnyOpen)
            foreach (var node in FolderRows.FoldChain(scan.Tree, _state, FilesOf, _tree)) _state.SetOpen(node.Relative, true);
        // A filtered listing leaves out the hidden kinds, so it would prune their ratings: prune only a full one.
        if (scan.Complete && _view.Kinds.Count == ShotViewOptions.KindNames.Length)
            _state.Prune(
                scan.Files.Select(f => _state.RelativeOf(f.FullName)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase),
                LibraryScan.All(scan.Tree).Select(n => n.Relative).ToHashSet(StringComparer.OrdinalIgnoreCase));
        _state.Save();
        if (!scan.Complete)
            _notice(scan.Truncated ? "항목이 너무 많아 목록의 일부만 보입니다" : "읽지 못한 폴더가 있어 목록이 다 보이지 않습니다");
        Rebuild();
    }

    IReadOnlyList<FileInfo> FilesOf(FolderNode node) => _files.GetValueOrDefault(node.FullPath) ?? [];

    /// <summary>Rows again from the last scan, keeping the selection.</summary>
    void Rebuild()
    {
        if (_scan is not { } scan) return;
        _thumbing?.Cancel();
        _thumbing = new CancellationTokenSource();
        var chosen = Selected().Select(PathOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var focused = _list.IsKeyboardFocusWithin;
        var wanted = new List<(Image Image, FileInfo File, string Key)>();
        _list.Items.Clear();
        foreach (var row in FolderRows.Flatten(scan.Tree, _state, FilesOf, _tree, FileOrder()))
        {
            var item = Item(row, wanted);
            _list.Items.Add(item);
            if (chosen.Contains(PathOf(row))) _list.SelectedItems.Add(item);
        }
        if (focused) _list.Focus();
        var token = _thumbing.Token;
        Task.Run(() =>
        {
            foreach (var (image, file, key) in wanted)
            {
                if (token.IsCancellationRequested) return;
                var thumb = Thumb(file, key);
                Dispatcher.InvokeAsync(() => image.Source = _shown[key] = thumb);
            }
        });
    }

    // 파일 순서는 보기 옵션의 정렬을 따른다. 같으면 이름순.
    Comparison<FileInfo> FileOrder()
    {
        var view = _view;
        var pixels = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long Pixels(FileInfo f) => pixels.TryGetValue(f.FullName, out var n) ? n
            : pixels[f.FullName] = _thumbs.Find(_thumbs.Key(f)) is { } meta ? (long)meta.Width * meta.Height : 0;
        Comparison<FileInfo> by = view.Sort switch
        {
            ShotSortKey.Name => (a, b) => NaturalComparer.Instance.Compare(a.Name, b.Name),
            ShotSortKey.Size => (a, b) => a.Length.CompareTo(b.Length),
            ShotSortKey.Pixels => (a, b) => Pixels(a).CompareTo(Pixels(b)),
            ShotSortKey.Rating => (a, b) => _state.Rating(a.FullName).CompareTo(_state.Rating(b.FullName)),
            _ => (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc),
        };
        return (a, b) =>
        {
            var sign = view.Descending ? -by(a, b) : by(a, b);
            return sign != 0 ? sign : NaturalComparer.Instance.Compare(a.Name, b.Name);
        };
    }

    ListBoxItem Item(FolderRow row, List<(Image Image, FileInfo File, string Key)> wanted)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(row.Depth * 16, 1, 0, 1) };
        if (row.File is not { } file)
            line.Children.Add(new TextBlock { Text = row.HasChildren ? row.Open ? "▾ " : "▸ " : "   ", Width = 14 });
        else
        {
            line.Children.Add(new Image { Source = FileIcons.For(file.FullName), Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
            // 영상은 썸네일이 없다.
            if (!MediaFolders.IsListedVideo(file.FullName))
            {
                var thumb = new Image { Width = 48, Height = 48, Margin = new Thickness(0, 0, 6, 0) };
                var key = _thumbs.Key(file);
                if (_shown.TryGetValue(key, out var shown)) thumb.Source = shown;
                else wanted.Add((thumb, file, key));
                line.Children.Add(thumb);
            }
        }
        line.Children.Add(new TextBlock { Text = row.File?.Name ?? row.Node.Name });
        if (row.File is not null && _state.Rating(row.File.FullName) is > 0 and var stars)
            line.Children.Add(new TextBlock { Text = "  " + new string('★', stars) });
        foreach (var child in line.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
        var item = new ListBoxItem { Content = line, Tag = row };
        item.MouseDoubleClick += (_, _) => Activate(row);
        return item;
    }

    /// <summary>The shown thumbnail, from the cache or made and stored now; off the UI thread.</summary>
    BitmapSource? Thumb(FileInfo file, string key)
    {
        try
        {
            return Decode(_thumbs.FindThumb(key) is { } found ? File.ReadAllBytes(found) : MakeThumb(file, key), 64, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or FormatException or ArgumentException or InvalidOperationException or ExternalException)
        {
            return null;
        }
    }

    // 그림을 작게 풀어 jpeg로 담는다. .axb도 png라 똑같이 풀린다.
    byte[] MakeThumb(FileInfo file, string key)
    {
        var bytes = File.ReadAllBytes(file.FullName);
        var frame = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var wide = frame.PixelWidth >= frame.PixelHeight;
        var small = Decode(bytes, wide ? Math.Min(frame.PixelWidth, Stage) : 0, wide ? 0 : Math.Min(frame.PixelHeight, Stage));
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(small));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        var jpeg = stream.ToArray();
        _thumbs.Put(key, new ThumbCache.Meta(frame.PixelWidth, frame.PixelHeight, ShotFile.HasOurChunks(bytes)), jpeg);
        return jpeg;
    }

    static BitmapImage Decode(byte[] bytes, int width, int height)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.DecodePixelWidth = width;
        image.DecodePixelHeight = height;
        image.EndInit();
        image.Freeze();
        return image;
    }

    IEnumerable<FolderRow> Selected() => _list.SelectedItems.Cast<ListBoxItem>().Select(i => (FolderRow)i.Tag);

    static string PathOf(FolderRow row) => row.File?.FullName ?? row.Node.FullPath;

    /// <summary>The folder new things go into: the selected folder, the selected file's folder, else the root.</summary>
    string Target() => Selected().FirstOrDefault()?.Node.FullPath ?? _state.Root;

    ListBoxItem? ItemAt(object source) =>
        source is DependencyObject element ? ItemsControl.ContainerFromElement(_list, element) as ListBoxItem : null;

    void Activate(FolderRow row)
    {
        if (row.File is { } file)
        {
            _open(file.FullName);
            return;
        }
        _state.SetOpen(row.Node.Relative, !row.Open);
        _state.Save();
        Rebuild();
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        var plain = Keyboard.Modifiers == ModifierKeys.None;
        if (plain && e.Key == Key.F2) Rename();
        else if (plain && e.Key == Key.Delete) Delete();
        else if (plain && e.Key == Key.Enter && Selected().FirstOrDefault() is { } row) Activate(row);
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V) Paste();
        else if (plain && e.Key is >= Key.D0 and <= Key.D5) Rate(e.Key - Key.D0);
        else if (plain && e.Key is >= Key.NumPad0 and <= Key.NumPad5) Rate(e.Key - Key.NumPad0);
        else return;
        e.Handled = true;
    }

    void Rate(int stars)
    {
        foreach (var row in Selected()) if (row.File is { } file) _state.SetRating(file.FullName, stars);
        _state.Save();
        Rebuild();
    }

    /// <summary>Runs a file change; its error goes to the notice. The state is saved and the library scanned again.</summary>
    void Change(Action work)
    {
        try { work(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OperationCanceledException)
        {
            // Our ArgumentExceptions say which name is wrong; the rest read better through FileErrors.
            _notice(ex is ArgumentException ? ex.Message : FileErrors.Describe(ex));
        }
        _state.Save();
        Refresh();
    }

    void Rename()
    {
        if (Selected().FirstOrDefault() is not { } row || row.File is null && row.Node.IsRoot) return;
        var path = PathOf(row);
        if (Ask("이름 바꾸기", Path.GetFileName(path)) is not { } name) return;
        Change(() =>
        {
            var boards = Boards(path).ToList();
            foreach (var board in boards) ShotBoards.Forget(board);
            string to;
            try { to = LibraryFiles.Rename(path, name); }
            catch { Watch(boards); throw; }
            _state.Moved(path, to);
            Follow(path, to);
        });
    }

    /// <summary>Open boards at or under a moved path take their new paths and are watched again, as an opened board is.</summary>
    void Follow(string from, string to)
    {
        foreach (var board in Boards(to))
        {
            ShotWorkspace.Moved(Path.Combine(from, Path.GetRelativePath(to, board)), board);
            ShotBoards.Opened(board);
        }
        Moved?.Invoke(from, to);
    }

    /// <summary>Boards let go for a rename or move that did not happen are watched again where they still lie.</summary>
    static void Watch(IEnumerable<string> boards)
    {
        foreach (var board in boards) ShotBoards.Opened(board);
    }

    void NewFolder()
    {
        var folder = Target();
        Change(() =>
        {
            LibraryFiles.MakeFolder(folder);
            _state.SetOpen(_state.RelativeOf(folder) ?? "", true);
        });
    }

    void Delete()
    {
        var paths = Selected().Where(r => r.File is not null || !r.Node.IsRoot).Select(PathOf).ToList();
        // 고른 폴더 안에 든 것은 폴더와 함께 간다.
        paths = paths.Where(p => !paths.Any(q => q != p && LibraryFiles.Inside(q, p))).ToList();
        if (paths.Count == 0) return;
        Change(() =>
        {
            foreach (var path in paths)
            {
                foreach (var board in Boards(path)) ShotBoards.Forget(board);
                RecycleBin.Send(path);
                _state.Removed(path);
            }
        });
    }

    void Paste()
    {
        byte[]? png = null;
        try
        {
            if (Clipboard.GetData("PNG") is Stream stream)
            {
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                png = copy.ToArray();
            }
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image) png = ShotPainter.EncodePng(image);
        }
        catch (ExternalException) { }   // 다른 프로그램이 클립보드를 쥐고 있다
        if (png is null)
        {
            _notice("클립보드에 그림이 없습니다");
            return;
        }
        var folder = Target();
        Change(() => LibraryFiles.WritePasted(png, folder, DateTime.Now));
    }

    /// <summary>The .axb boards at or under a path: ShotBoards must let them go before they move or go away.</summary>
    static IEnumerable<string> Boards(string path) =>
        (Directory.Exists(path)
            ? Directory.EnumerateFiles(path, "*" + ShotBoards.Extension, new EnumerationOptions { RecurseSubdirectories = true })
            : [path]).Where(ShotBoards.IsAxb);

    void OnPress(object sender, MouseButtonEventArgs e)
    {
        var item = ItemAt(e.OriginalSource);
        _press = item is null ? null : e.GetPosition(_list);
        // Pressing a row of a larger selection keeps the selection, so it can be dragged as a whole.
        _keep = null;
        if (item is { IsSelected: true } && e.ClickCount == 1 && Keyboard.Modifiers == ModifierKeys.None && _list.SelectedItems.Count > 1)
        {
            _keep = item;
            e.Handled = true;
        }
    }

    void OnMove(object sender, MouseEventArgs e)
    {
        if (_press is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(_list) - start;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _press = null;
        _keep = null;
        var paths = Selected().Where(r => r.File is not null || !r.Node.IsRoot).Select(PathOf).ToArray();
        if (paths.Length > 0)
            DragDrop.DoDragDrop(_list, new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Move | DragDropEffects.Copy);
    }

    // 폴더 줄 가운데에 놓으면 그 안으로 옮긴다(Ctrl은 복사). 같은 폴더 안에서 줄 사이에 놓으면 손으로 자리를 정한다.
    async void OnDrop(object sender, DragEventArgs e)
    {
        if (ItemAt(e.OriginalSource) is not { Tag: FolderRow row } item
            || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        var copy = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey);
        var y = e.GetPosition(item).Y / Math.Max(1, item.ActualHeight);
        var parent = row.File is null ? row.Node.Parent : row.Node;
        if (!copy && parent is not null && (row.File is not null || y < 0.25 || y > 0.75)
            && paths.All(p => string.Equals(Path.GetDirectoryName(p), parent.FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            var names = paths.Select(p => Path.GetFileName(p)).ToList();
            var anchor = row.File?.Name ?? row.Node.Name;
            // Dropped on itself: nothing moves, and the sort stays as it was.
            if (names.Contains(anchor, StringComparer.OrdinalIgnoreCase)) return;
            FolderRows.Place(parent, _state, names, anchor, y > 0.5, FilesOf(parent));
            _tree = _tree with { Sort = TreeSort.HandOrder, Descending = false };
            _state.Save();
            Rebuild();
            return;
        }
        List<string> boards;
        try
        {
            boards = paths.SelectMany(Boards).ToList();
            foreach (var board in boards)
                if (copy) ShotBoards.WaitWrites(board);
                else ShotBoards.Forget(board);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _notice(FileErrors.Describe(ex));
            return;
        }
        var folder = row.Node.FullPath;
        var done = await Task.Run(() => copy ? LibraryFiles.CopyInto(paths, folder) : LibraryFiles.MoveInto(paths, folder));
        if (!copy)
        {
            var moved = done.Where(o => o.Error is null).ToList();
            _state.Moved(moved.Select(o => (o.From, o.To)).ToList());
            foreach (var o in moved) Follow(o.From, o.To);
            Watch(boards.Where(b => !moved.Any(o => LibraryFiles.Inside(o.From, b))));
        }
        var failed = done.Where(o => o.Error is not null).ToList();
        if (failed.Count > 0)
            _notice(Path.GetFileName(Path.TrimEndingDirectorySeparator(failed[0].From)) + " · " + failed[0].Error
                    + (failed.Count > 1 ? $" 외 {failed.Count - 1}개" : ""));
        _state.Save();
        Refresh();
    }

    void FillMenu(ContextMenu menu)
    {
        menu.Items.Clear();
        menu.Items.Add(Command("새 폴더", "", NewFolder));
        menu.Items.Add(Command("이름 바꾸기", "F2", Rename));
        menu.Items.Add(Command("휴지통으로", "Delete", Delete));
        menu.Items.Add(Command("그림 붙여 넣기", "Ctrl+V", Paste));
        menu.Items.Add(Command("새로 고침", "", Refresh));
        menu.Items.Add(new Separator());
        var folders = new MenuItem { Header = "폴더 정렬" };
        foreach (var sort in Enum.GetValues<TreeSort>())
            folders.Items.Add(Check(TreeSortNames[(int)sort], _tree.Sort == sort, () => _tree = _tree with { Sort = sort }));
        folders.Items.Add(Check("내림차순", _tree.Descending, () => _tree = _tree with { Descending = !_tree.Descending }));
        menu.Items.Add(folders);
        var files = new MenuItem { Header = "파일 정렬" };
        foreach (var key in Enum.GetValues<ShotSortKey>())
            files.Items.Add(Check(SortKeyNames[(int)key], _view.Sort == key, () =>
            {
                _view = _view.SortBy(key);
                // Hand order outranks the file order; choosing a file order leaves it.
                if (_tree.KeepsHandOrder) _tree = _tree with { Sort = TreeSort.Name };
            }));
        files.Items.Add(Check("내림차순", _view.Descending, () => _view = _view with { Descending = !_view.Descending }));
        menu.Items.Add(files);
        var kinds = new MenuItem { Header = "보기" };
        for (var i = 0; i < ShotViewOptions.KindNames.Length; i++)
        {
            var kind = ShotViewOptions.KindNames[i];
            var on = _view.Kinds.Contains(kind);
            kinds.Items.Add(Command(KindLabels[i], "", () =>
            {
                _view = _view.ToggleKind(kind, !on);
                Refresh();
            }, on));
        }
        menu.Items.Add(kinds);
    }

    static MenuItem Command(string header, string keys, Action run, bool on = false)
    {
        var item = new MenuItem { Header = header, InputGestureText = keys, IsChecked = on };
        item.Click += (_, _) => run();
        return item;
    }

    MenuItem Check(string header, bool on, Action change) => Command(header, "", () =>
    {
        change();
        Rebuild();
    }, on);

    /// <summary>A tiny prompt; null when cancelled.</summary>
    string? Ask(string title, string text)
    {
        var box = new TextBox { Text = text, MinWidth = 320, Margin = new Thickness(10) };
        var window = new Window
        {
            Title = title, Content = box, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this),
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) window.DialogResult = true;
            else if (e.Key == Key.Escape) window.DialogResult = false;
        };
        window.Loaded += (_, _) =>
        {
            box.Focus();
            box.Select(0, Path.GetFileNameWithoutExtension(text).Length);
        };
        return window.ShowDialog() == true ? box.Text : null;
    }
}
