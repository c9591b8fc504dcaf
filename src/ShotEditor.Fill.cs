/*
 * Turns the text being typed on the canvas into a scene element, sizes and centres labels that sit
 * in shapes or on lines, pans the view while a move nears the canvas edge, drags selected images
 * out as PNG files, samples colours, and fills. Fill and PressBucket pick one of three fills: a
 * chosen area, recolouring elements, or a flood over the rendered picture. Area and flood fills
 * both end in a frozen bitmap that AddFillPicture packs off the UI thread and adds as an image
 * element. That element is dropped if the session or scene object changed during the wait.
 * _lastFill holds the last finished fill so the same fill is not repeated, and _working counts the
 * async fills in progress.
 */
using System.Collections.Immutable;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    /// <summary>
    /// Typing state is cleared and the edit box removed before the session check, so the editor
    /// leaves typing mode even when no session is open.
    /// </summary>
    public void CommitText()
    {
        EndStepNumber(true);
        var input = _typing;
        var drawn = _typingElement;
        if (input == null || drawn == null) return;
        _typing = null;
        _typingElement = null;
        _textLayer.Children.Remove(input);
        _canvas.SetHidden(null);
        _canvas.Focus();
        if (Session is not { } session) return;

        // Trailing spaces and line breaks are cut, so text of only whitespace counts as empty
        // below.
        var content = input.Text.TrimEnd();
        // After a paste, if PasteWrapWidth gives null for the room at the pre-paste X, the element
        // goes back to its pre-paste geometry but keeps the style and font size chosen since.
        if (_typingBeforePaste is { } preRoom &&
            PasteWrapWidth(content, drawn.Style, drawn.FontSize, PasteRoom(preRoom.X)) is null)
            drawn = preRoom with { Style = drawn.Style, FontSize = drawn.FontSize };
        _typingBeforePaste = null;

        // An empty Id marks a new text. Otherwise the stored element is looked up, and if it is no
        // longer in the scene the text is handled as new by clearing its Id.
        var existing = string.IsNullOrEmpty(drawn.Id) ? drawn : session.Scene.Find(drawn.Id);
        if (existing is null) { drawn = drawn with { Id = "" }; existing = drawn; }
        // A container id that no longer resolves is dropped, so the text is laid out as
        // free-standing.
        if (existing.ContainerId is { } hostId && session.Scene.Find(hostId) is null)
            existing = existing with { ContainerId = null };

        // Empty content deletes a stored text and adds nothing for a new one.
        if (string.IsNullOrWhiteSpace(content))
        {
            if (!string.IsNullOrEmpty(drawn.Id))
                session.Do(scene => ShotEdits.Remove(scene, [drawn.Id]));
            _canvas.InvalidateOverlay();
            return;
        }
        // Style and font size chosen while typing win over the stored ones.
        if (!string.IsNullOrEmpty(drawn.Id))
            existing = existing with { Style = drawn.Style, FontSize = drawn.FontSize };
        // Fixed width switched on while typing carries over only to free texts, along with the
        // width typed at.
        if (!string.IsNullOrEmpty(drawn.Id) && drawn.FixedWidth && !existing.FixedWidth && existing.ContainerId is null)
            existing = existing.WithFixedWidth(true) with { Width = drawn.Width };
        var host = existing.ContainerId is { } cid ? session.Scene.Find(cid) : null;
        var next = SizedText(existing with { Text = content }, host);

        // A new, free, auto-width, centre-aligned text is shifted so that existing.X becomes its
        // horizontal centre, e.g. X 100 and measured width 40 give X 80.
        var size = new Size(next.Width, next.Height);
        if (string.IsNullOrEmpty(drawn.Id) && existing.ContainerId is null &&
            !existing.FixedWidth && existing.Style.TextAlign == ShotTextAlign.Center)
            next = next with { X = existing.X - size.Width / 2 };

        if (string.IsNullOrEmpty(drawn.Id))
        {
            string? added = null;
            // The new id is read back out of the edit callback, and the null check below covers
            // the case where it was never set.
            session.Do(scene =>
            {
                var r = AddDrawn(scene, next);
                added = r.Ids[0];
                return r.Scene;
            });
            // Unless the tool is locked, the editor switches to Select and selects the container
            // when the text sits in one, otherwise the new text.
            if (added != null && !ToolLocked)
            {
                Tool = ShotTool.Select;
                SelectAuto([next.ContainerId ?? added]);
            }
        }
        else if (next.Text != existing.Text || next.Width != existing.Width || next.Height != existing.Height ||
                 next.Style != existing.Style || next.FontSize != existing.FontSize)
        {
            session.Do(scene => ShotEdits.Replace(scene, [next.Touched()]));
        }

        _canvas.InvalidateOverlay();
    }

    /// <summary>
    /// Runs the change on the element being typed and copies the result's font, colour (caret
    /// included) and alignment onto the live text box. It does nothing when no text is being typed.
    /// </summary>
    private void RestyleTyping(Func<ShotElement, ShotElement> change)
    {
        if (_typing is not { } input || _typingElement is not { } current) return;
        var next = change(current);
        _typingElement = next;
        input.FontFamily = ShotPainter.Font(next.Style);
        input.Foreground = input.CaretBrush = ShotPainter.Solid(next.Style.Stroke);
        input.TextAlignment = next.Style.TextAlign switch
        {
            ShotTextAlign.Center => TextAlignment.Center,
            ShotTextAlign.Right => TextAlignment.Right,
            _ => TextAlignment.Left,
        };
        RepositionText();
    }

    /// <summary>
    /// In a shape that is not a line, the wrap width is the shape's bounds width minus 10, but
    /// never under one font size, and it applies only when the text on one line is wider. For
    /// example, a 200-wide box with 20-pt text gives 190: text measuring 250 wraps, text measuring
    /// 150 gets null. Free fixed-width text wraps at its own width, and anything else is not
    /// wrapped.
    /// </summary>
    internal static double? WrapWidth(ShotElement text, ShotElement? container)
    {
        if (container is not null && !container.IsLinear)
        {
            var width = Math.Max(text.FontSize, ShotGeometry.Bounds(container).Width - 10);
            return ShotPainter.Measure(text.Text, text.Style, text.FontSize).Width > width ? width : null;
        }
        return text.FixedWidth && container is null ? Math.Max(text.FontSize, text.Width) : null;
    }

    /// <summary>
    /// Size comes from measuring at the wrap width. In a shape the FixedWidth flag follows whether
    /// it wrapped, and any container recentres the text on itself.
    /// </summary>
    internal static ShotElement SizedText(ShotElement text, ShotElement? container)
    {
        var wrap = WrapWidth(text, container);
        var size = ShotPainter.Measure(text.Text, text.Style, text.FontSize, wrap);
        var next = text with { Width = size.Width, Height = size.Height };
        if (container is not null && !container.IsLinear) next = next.WithFixedWidth(wrap is not null);
        return container is null ? next : Center(next, container);
    }
    /// <summary>
    /// Puts the text's centre on the centre of the container's bounds and gives it the container's
    /// angle.
    /// </summary>
    private static ShotElement Center(ShotElement text, ShotElement container)
    {
        var area = ShotGeometry.Bounds(container).Center;
        return text with { X = area.X - text.Width / 2, Y = area.Y - text.Height / 2, Angle = container.Angle };
    }

    /// <summary>
    /// Being an iterator, nothing here runs, the copy included, until the result is first
    /// enumerated. It yields recentred labels for changed lines and for changed rectangles,
    /// diamonds and ellipses.
    /// </summary>
    private IEnumerable<ShotElement> LayoutBound(IReadOnlyList<ShotElement> changed)
    {
        var session = Session!;
        // Only the labels moved alongside the changed elements, skipped when already among them.
        // Callers add these to the list they pass, so it is read from a copy.
        changed = [.. changed];
        // Labels whose ids are already in the changed list are not yielded again.
        var moved = changed.Select(e => e.Id).ToHashSet();
        foreach (var element in changed)
            if (element.IsLinear && TextOver(element, session.Scene) is { } over && !moved.Contains(over.Id))
                yield return Center(over, element);
        foreach (var frame in changed)
        {
            // Only the shapes that hold a label carry one to recentre.
            if (frame.IsLinear || frame.Kind is not (ShotKind.Rectangle or ShotKind.Diamond or ShotKind.Ellipse)) continue;
            var label = TextOver(frame, session.Scene);
            if (label is not null && !moved.Contains(label.Id)) yield return Center(label, frame);
        }
    }

    /// <summary>The label bound to a shape or a line, if it has one.</summary>
    private static ShotElement? TextOver(ShotElement host, ShotScene scene) =>
        scene.Elements.FirstOrDefault(e => e.ContainerId == host.Id);

    #region 편집칸 정착

    /// <summary>
    /// Pan speed per axis, each computed on its own by Axis.
    /// </summary>
    public static Vector EdgePanSpeed(Point screen, Point start, Size view) => new(Axis(screen.X, start.X, view.Width), Axis(screen.Y, start.Y, view.Height));

    /// <summary>
    /// The band is EdgeBand but at most a quarter of the view. Pull grows from 0 to ±1 across the
    /// band, only while the pointer is past its start toward that edge, so a drag begun inside the
    /// band does not pan at once. Squaring keeps the sign, so speed rises steeply near the edge.
    /// With a band of 40, a pointer at 10 that started at 200 gives pull −0.75 and speed −0.5625 ×
    /// EdgePanMax.
    /// </summary>
    private static double Axis(double at, double start, double size)
    {
        var band = Math.Min(EdgeBand, size / 4);
        if (band <= 0) return 0;
        var pull = at < band && at < start ? (at - band) / band
                 : at > size - band && at > start ? (at - (size - band)) / band : 0;
        pull = Math.Clamp(pull, -1, 1);
        return Math.Sign(pull) * pull * pull * EdgePanMax;
    }

    /// <summary>
    /// The timer is made once, ticking at Input priority about every 16 ms. A timer already running
    /// is left alone so its time and distance keep counting.
    /// </summary>
    private void StartEdgePan()
    {
        if (_edgePan is { IsEnabled: true }) return;
        if (_edgePan is null)
        {
            _edgePan = new DispatcherTimer(DispatcherPriority.Input, _canvas.Dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
            _edgePan.Tick += OnEdgePan;
        }
        _edgePanLast = default;
        _edgePanned = 0;
        _edgePan.Start();
    }

    private void StopEdgePan() => _edgePan?.Stop();

    /// <summary>
    /// The timer stops itself once the gesture is no longer a move or the session is gone. The
    /// first tick only records the time, and later ticks count at most 0.05 s so a late tick does
    /// not jump the view.
    /// </summary>
    private void OnEdgePan(object? sender, EventArgs e)
    {
        if (_gesture is not MoveGesture gesture || Session is null) { StopEdgePan(); return; }
        var now = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var seconds = _edgePanLast == default ? 0 : Math.Min((now - _edgePanLast).TotalSeconds, 0.05);
        _edgePanLast = now;
        if (seconds <= 0) return;
        EdgePanStep(gesture, Mouse.GetPosition(_canvas), seconds);
    }

    /// <summary>
    /// No panning happens while the pointer is off the board with images selected. The view pans
    /// against the speed, and after every EdgePanSnapGap of travel the gesture is told the view
    /// moved. The move is then replayed at the pointer's new scene position, since the scene slid
    /// under a still pointer.
    /// </summary>
    private void EdgePanStep(MoveGesture gesture, Point screen, double seconds)
    {
        if (LeavesBoard(screen) && SelectedImages().Count > 0) return;
        var speed = EdgePanSpeed(screen, gesture.StartScreen, new Size(_canvas.ActualWidth, _canvas.ActualHeight));
        if (speed.X == 0 && speed.Y == 0) return;
        _canvas.PanBy(speed * -seconds);
        _edgePanned += speed.Length * seconds;
        if (_edgePanned >= EdgePanSnapGap)
        {
            _edgePanned = 0;
            gesture.ViewMoved();
        }
        gesture.Move(this, _canvas.ToScene(screen), screen);
        _canvas.InvalidateOverlay();
    }

    /// <summary>
    /// Off the board means above, below or left of the view, or right of whichever is further
    /// right, the view's width or the window's right edge.
    /// </summary>
    public static bool LeavesBoard(Point screen, Size view, double windowRight) =>
        screen.X < 0 || screen.Y < 0 || screen.Y > view.Height ||
        screen.X > Math.Max(view.Width, windowRight);

    /// <summary>
    /// The window's right edge is turned into canvas coordinates. Without a window the canvas width
    /// stands in for it, and a pointer at the desktop's right edge also counts.
    /// </summary>
    private bool LeavesBoard(Point screen) =>
        LeavesBoard(screen, new Size(_canvas.ActualWidth, _canvas.ActualHeight),
            Window.GetWindow(_canvas) is { } window
                ? window.TranslatePoint(new Point(window.ActualWidth, 0), _canvas).X
                : _canvas.ActualWidth) ||
        AtDesktopRight(screen);

    /// <summary>
    /// Only a pointer within 2 px of the canvas's right edge and inside it vertically is checked.
    /// PointToScreen needs the canvas to be shown, hence the PresentationSource test.
    /// MonitorFromPoint with flag 0 returns zero when no monitor lies 3 px further right.
    /// </summary>
    private bool AtDesktopRight(Point screen)
    {
        if (screen.X < _canvas.ActualWidth - 2 || screen.Y < 0 || screen.Y > _canvas.ActualHeight ||
            PresentationSource.FromVisual(_canvas) is null) return false;
        var point = _canvas.PointToScreen(screen);
        return MonitorFromPoint(new NativePoint((int)point.X + 3, (int)point.Y), 0) == IntPtr.Zero;
    }

    /// <summary>
    /// The same 2-px right-edge band as AtDesktopRight, without asking about monitors.
    /// </summary>
    private bool LeavesRight(Point screen) =>
        screen.X >= _canvas.ActualWidth - 2 && screen.Y >= 0 && screen.Y <= _canvas.ActualHeight;

    /// <summary>
    /// Materialised so the count and the later loop see the same images.
    /// </summary>
    private IReadOnlyCollection<ShotElement> SelectedImages() => SelectedElements.Where(e => e.IsImage).ToList();

    /// <summary>
    /// 고른 그림을 창 밖으로 끌어낸다 — 임시 폴더의 PNG 파일로, 한 장이면 그림으로도 실어 다른 프로그램이나 바탕화면에 놓는다.
    /// 옮기던 동작은 취소되어 그림은 제자리에 남는다. 끌기를 넘겨받았으면 <c>true</c>.
    /// <paramref name="right"/>: 오른쪽(창이나 바탕화면의 오른쪽 끝)으로 나갔다 — 포인터가 아직 캔버스 위일 수 있어, 여기에
    /// 도로 놓인 것은 <see cref="OnDragOver"/>가 <see cref="DragOutFormat"/>으로 알아보고 받지 않는다.
    /// </summary>
    private bool DragImagesOut(bool right)
    {
        // Re-entry guard, because DoDragDrop below runs its own message loop until the drop ends.
        if (_draggingOut || Session is not { } session) return false;
        var images = SelectedImages();
        if (images.Count == 0) return false;
        // The scene is read before the move is called off, since a copy dragged with Alt exists
        // only in it.
        var scene = session.Scene;
        _draggingOut = true;
        try
        {
            // The images leave as copies, so the move ends here, cancelled, and they stay where
            // they were; the drag below takes the mouse from the canvas anyway.
            EndGesture(true);
            var data = new DataObject();
            var folder = DragOutFolder();
            var paths = new List<string>();
            foreach (var image in images)
            {
                // Images that render to nothing are skipped and get no file.
                if (ShotPainter.RenderImage(image, scene) is not { } drawn) continue;
                var png = PngOf(scene, image, drawn);
                // Files are numbered by how many were written, four digits wide, e.g.
                // board_img_0001.png.
                var path = Path.Combine(folder, $"board_img_{paths.Count + 1:0000}.png");
                File.WriteAllBytes(path, png);
                paths.Add(path);
                // A single image is also offered as a bitmap and as a PNG stream for targets that
                // take no files.
                if (images.Count == 1) { data.SetImage(drawn); data.SetData("PNG", new MemoryStream(png)); }
            }
            // Returns true even when no file was written, since the move has already been ended.
            if (paths.Count == 0) return true;
            data.SetData(DataFormats.FileDrop, paths.ToArray());
            // The folder is tagged with DragOutFormat so a drop back onto this canvas can be
            // recognised.
            data.SetData(DragOutFormat, folder);
            DragDrop.DoDragDrop(_canvas, data, DragDropEffects.Copy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File errors become a notice. The guard is cleared in finally, and true is returned
            // after errors too.
            Notice?.Invoke("그림을 끌어내지 못했습니다 · " + ex.Message);
        }
        finally { _draggingOut = false; }
        return true;
    }

    /// <summary>끌어낼 그림을 쓸 새 임시 폴더. 앞서 끌어낸 폴더들은 이때 지운다 — 그 끌기는 끝났고 놓인 곳은 이미 읽어 갔다.</summary>
    private static string DragOutFolder()
    {
        // Every call first deletes earlier folders with the prefix and skips those still in use.
        // It then makes a new folder named with a GUID in "N" form, 32 hex digits without hyphens.
        var temp = Path.GetTempPath();
        foreach (var old in Directory.EnumerateDirectories(temp, DragOutPrefix + "*"))
        {
            try { Directory.Delete(old, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // 아직 쓰이는 폴더는 다음 번에
        }
        return Directory.CreateDirectory(Path.Combine(temp, DragOutPrefix + Guid.NewGuid().ToString("N"))).FullName;
    }
    #endregion
    #region 색

    /// <summary>
    /// Frozen so the parsed path can be shared and used from other threads.
    /// </summary>
    private static Geometry MakeIcon(string figures)
    {
        var icon = Geometry.Parse(figures);
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Setting a different sampler cancels a running eyedrop before the swap, then refreshes the
    /// cursor.
    /// </summary>
    public Action<ShotColor?, bool>? ColorSampler
    {
        get => _colorSampler;
        set
        {
            if (_colorSampler == value) return;
            if (_gesture is EyedropGesture) EndGesture(false);
            _colorSampler = value;
            UpdateCursor();
        }
    }

    public bool IsSampling => _gesture is EyedropGesture;

    /// <summary>
    /// Alt sends the sample to the background only when no outside sampler is set. The current
    /// colours go into the gesture, and the press point is sampled at once.
    /// </summary>
    private void PressEyedropper(Vec2 at, Point screen)
    {
        var gesture = new EyedropGesture
        {
            ToBackground = _colorSampler is null && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt),
            Fore = ForegroundColor,
            Back = BackgroundColor,
            Look = ShotCursors.Eyedropper(_canvas),
        };
        Begin(gesture, at, screen);
        gesture.Sample(this, at);
    }

    private ShotColor? PixelAtCursor() =>
        ColorAt(_canvas.ToScene(Mouse.GetPosition(_canvas)));

    /// <summary>
    /// Returns null with no session, with no base image on a non-board scene, outside the frame, or
    /// past the bitmap's pixel size. Coordinates are floored to a pixel.
    /// </summary>
    private ShotColor? ColorAt(Vec2 at)
    {
        if (Session is not { } session) return null;
        var scene = session.Scene;
        var source = _canvas.BaseImage;
        if (source is null && !scene.IsBoard) return null;
        var px = Math.Floor(at.X);
        var py = Math.Floor(at.Y);
        if (!scene.IsBoard)
        {
            if (!scene.Frame.Contains(at) || px >= source!.PixelWidth || py >= source.PixelHeight)
                return null;
        }
        BitmapSource spot;
        // With elements, or with no base image, the 1×1 crop is rendered from the whole scene so
        // annotations count. Otherwise the pixel is cut straight from the base image.
        if (source is null || scene.Elements.Length != 0)
        {
            spot = ShotPainter.Render(
                scene with { Crop = new Box(px, py, 1, 1) }, source, null, 1);
        }
        else spot = new CroppedBitmap(source!, new Int32Rect((int)px, (int)py, 1, 1));
        var pixel = new byte[4];
        // Bgra32 puts the bytes in blue, green, red, alpha order. A fully transparent pixel gives
        // null, and any other is returned opaque.
        new FormatConvertedBitmap(spot, PixelFormats.Bgra32, null, 0).CopyPixels(pixel, 4, 0);
        return pixel[3] == 0 ? null : ShotColor.FromRgb(pixel[2], pixel[1], pixel[0], 255);
    }

    /// <summary>
    /// A transparent default stroke falls back to _solidForeground, so the foreground is never read
    /// as transparent.
    /// </summary>
    public ShotColor ForegroundColor => Defaults.Stroke.IsTransparent ? _solidForeground : Defaults.Stroke;

    /// <summary>내는 색이 바뀜 때.</summary>
    public event Action? ColorsChanged;

    /// <summary>
    /// Both events fire after the new colours are stored, so handlers read the updated values.
    /// </summary>
    public void SetColors(ShotColor foreground, ShotColor background)
    {
        Defaults = Defaults with { Stroke = foreground };
        BackgroundColor = background;
        ColorsChanged?.Invoke();
        SelectionChanged?.Invoke();
    }

    public void SwapColors() => SetColors(BackgroundColor, ForegroundColor);
    public void ResetColors() => SetColors(White, Black);
    #endregion
    #region 채워넣기

    /// <summary>
    /// The order is a chosen area, then the selection unless it was just drawn, then the whole
    /// frame of a non-board picture. A transparent colour does nothing. The notice tells an
    /// all-locked selection apart from other cases.
    /// </summary>
    public void Fill(ShotColor color)
    {
        if (Busy || Session is not { } s || color.IsTransparent) return;
        if (ChosenArea() is { } region)
        {
            FillOnce(s, region, color, _area!.Value, _areaRings, AreaInverted);
            return;
        }
        if (!s.Selection.IsEmpty && !JustDrawn)
        {
            if (!FillElements(s.Selection, color))
                Notice?.Invoke(s.Selection.All(id => s.Scene.Find(id) is { Locked: true })
                    ? LockedNotice
                    : "그림 레이어는 M · Shift+L 로 영역을 고른 뒤 채웁니다");
            return;
        }
        if (s.Scene.IsBoard)
        {
            Notice?.Invoke("보드는 M · Shift+L 로 영역을 고른 뒤 채웁니다");
            return;
        }
        FillOnce(s, new RectangleGeometry(ToRect(s.Scene.Frame)), color, s.Scene.Frame, null, false);
    }

    /// <summary>
    /// Skips a fill identical to the last one on the same scene object. Rings are compared by
    /// reference, and the record is set only once the fill has been added.
    /// </summary>
    private void FillOnce(ShotSession s, Geometry region, ShotColor color, Box area, Vec2[][]? rings, bool inverted)
    {
        if (_lastFill is { } last && ReferenceEquals(last.Scene, s.Scene) && last.Color == color &&
            last.Area == area && last.Rings == rings && last.Inverted == inverted) return;
        AddFill(region, color, () => _lastFill = (s.Scene, color, area, rings, inverted));
    }

    /// <summary>
    /// Bounds are snapped outward to whole units, e.g. x 10.4 to 20.2 gives left 10 and width 11.
    /// The geometry is drawn moved to the box origin and scaled by FitScale, into a bitmap at least
    /// 1×1, frozen so it can be packed off the UI thread.
    /// </summary>
    private void AddFill(Geometry region, ShotColor color, Action filled)
    {
        var bounds = region.Bounds;
        if (bounds.IsEmpty)
        {
            Notice?.Invoke("채울 자리가 없습니다");
            return;
        }
        var left = Math.Floor(bounds.X);
        var top = Math.Floor(bounds.Y);
        var box = new Box(left, top, Math.Ceiling(bounds.Right) - left, Math.Ceiling(bounds.Bottom) - top);
        var scale = ShotPainter.FitScale(box, 3.2e7);
        var brush = new SolidColorBrush(ShotPainter.ToColor(color));
        brush.Freeze();
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(scale, scale));
            context.PushTransform(new TranslateTransform(-left, -top));
            context.DrawGeometry(brush, null, region);
        }
        var picture = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(box.Width * scale)), Math.Max(1, (int)Math.Ceiling(box.Height * scale)),
            96, 96, PixelFormats.Pbgra32);
        picture.Render(visual);
        picture.Freeze();
        AddFillPicture(picture, box, filled);
    }

    /// <summary>
    /// Pending text is committed before before is taken, so that commit does not trip the
    /// changed-scene check after the await. _areaLayers is read before awaiting. If the session or
    /// scene object changed meanwhile, the fill is dropped with a notice. Otherwise the image is
    /// added in one edit, placed above the area's layers when there are any.
    /// </summary>
    private async void AddFillPicture(BitmapSource picture, Box box, Action filled)
    {
        if (Session is not { } session) return;
        CommitText();
        var areaLayers = _areaLayers;
        var before = session.Scene;
        _working++;
        try
        {
            var (file, _) = await OffUi(() => Pack(picture, false, true));
            if (!ReferenceEquals(Session, session) || !ReferenceEquals(session.Scene, before))
            { Notice?.Invoke(FillChanged); return; }
            session.Do(scene =>
            {
                var added = ShotEdits.AddImage(scene, file, box);
                return areaLayers != null
                    ? ShotEdits.MoveBefore(added.Scene, [added.Id], ShotEdits.AboveLayers(scene, areaLayers))
                    : added.Scene;
            });
            filled();
        }
        catch (ArgumentException ex) { Notice?.Invoke("채우지 못했습니다 · " + ex.Message); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            CrashGuard.Log("shot-fill", ex);
            Notice?.Invoke("채우지 못했습니다");
        }
        finally { _working--; }
    }
    #endregion
    #region 설치채움

    /// <summary>
    /// Only unlocked, visible elements count, and false means none did so the caller can show a
    /// notice. Shapes with an inside get the colour as fill, freedraw and highlighter as stroke,
    /// and other kinds are skipped. Labels held by a free element take the colour as stroke.
    /// Changed ids use the container's id where there is one, without duplicates.
    /// </summary>
    private bool FillElements(IEnumerable<string> ids, ShotColor color)
    {
        if (Session is not { } session) return false;
        var chosen = ids.Select(session.Scene.Find).Where(e => e is { Locked: false, Hidden: false })
            .Select(e => e!.Id).ToList();
        if (chosen.Count == 0) return false;
        session.Do(scene =>
        {
            var changed = new List<string>();
            foreach (var id in chosen)
            {
                var e = scene.Find(id);
                var hasInside = e is not null && HasInside(e);
                if (e is null || (!hasInside && e.Kind is not (ShotKind.Freedraw or ShotKind.Highlighter))) continue;
                scene = ShotEdits.Restyle(scene, [id], style => hasInside
                    ? style with { Fill = color }
                    : style with { Stroke = color });
                var state = scene.Find(id);
                if (state is not null) changed.Add(state.ContainerId ?? state.Id);
                if (state is { ContainerId: null })
                    foreach (var child in scene.Elements.Where(c => c.ContainerId == state.Id))
                    {
                        scene = ShotEdits.Restyle(scene, [child.Id], style => style with { Stroke = color });
                        var laid = scene.Find(child.Id);
                        if (laid is not null) changed.Add(laid.ContainerId ?? laid.Id);
                    }
            }
            return scene with { Changed = changed.Distinct().ToImmutableArray() };
        });
        return true;
    }

    /// <summary>
    /// Freedraw and lines count as having an inside only when closed.
    /// </summary>
    private static bool HasInside(ShotElement e) => e.Kind switch
    {
        ShotKind.Rectangle or ShotKind.Ellipse or ShotKind.Diamond => true,
        ShotKind.Freedraw or ShotKind.Line => ShotGeometry.IsClosed(e),
        _ => false,
    };

    /// <summary>
    /// Alt samples the foreground under the mouse instead of filling. With an area chosen, only a
    /// click on its copy fills. Then a click on the selection recolours it, then the topmost
    /// fillable element, and otherwise the picture is flooded.
    /// </summary>
    private void PressBucket(Vec2 at)
    {
        if (Session is not { } session) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            if (PixelAtCursor() is { } eyed) { SetColors(eyed, BackgroundColor); Notice?.Invoke("전경색 · " + eyed); }
            return;
        }
        if (Busy) return;
        var color = ForegroundColor;
        if (_area is not null)
        {
            if (AreaCopyHit(at)) Fill(color);
            return;
        }
        if (SelectedHitAt(at) && FillElements(session.Selection, color)) return;
        if (ElementToFill(session.Scene, at) is { } target)
        {
            if (target.Locked) { Notice?.Invoke(LockedNotice); return; }
            FillElements([target.Id], color);
        }
        else Flood(session, at, color);
    }

    /// <summary>
    /// Walks from the last element back, skipping hidden ones and labels in containers. Shapes are
    /// hit-tested as if filled so their inside counts, while strokes are tested as drawn. An image
    /// or mosaic hit ends the search with null, so the click floods the picture.
    /// </summary>
    private ShotElement? ElementToFill(ShotScene scene, Vec2 at)
    {
        foreach (var element in scene.Elements.Reverse())
        {
            if (element.Hidden || element.ContainerId is not null) continue;
            var look = element.Kind is ShotKind.Freedraw or ShotKind.Highlighter
                ? element : element with { Style = element.Style with { Fill = Black } };
            if (!ShotGeometry.Hit(look, at, Slack, false)) continue;
            return element is { IsImage: true } or { Kind: ShotKind.Mosaic } ? null : element;
        }
        return null;
    }

    /// <summary>
    /// A board is flooded only where a visible image is hit. The picture is rendered on the UI
    /// thread at base-image scale, or at FitScale with no base image. Only the mask is built off
    /// it. again marks a repeat of the last flood on this scene with this colour.
    /// </summary>
    private async void Flood(ShotSession s, Vec2 at, ShotColor color)
    {
        var scene = s.Scene;
        var frame = scene.Frame;
        if ((scene.IsBoard && !scene.Elements.Any(e => e is { IsImage: true } && !e.Hidden && ShotGeometry.Hit(e, at, Slack))) || !frame.Contains(at))
        { Notice?.Invoke(scene.IsBoard ? "보드의 빈 곳은 M · Shift+L 로 영역을 고른 뒤 채웁니다" : "그림 밖입니다"); return; }
        var source = _canvas.BaseImage;
        var scale = source is null ? ShotPainter.FitScale(frame, 3.2e7) : 1;
        var rendered = ShotPainter.Render(scene, source, null, scale);
        var again = _lastFill is { } last && last.Area is null && ReferenceEquals(last.Scene, scene) && last.Color == color;
        _working++;
        try
        {
            var built = await OffUi(() => FloodPicture(rendered, frame, scale, at, color, again));
            if (built is null) return;
            var (picture, box) = built.Value;
            if (!ReferenceEquals(Session, s) || !ReferenceEquals(s.Scene, scene)) { Notice?.Invoke(FillChanged); return; }
            AddFillPicture(picture, box, () => _lastFill = (s.Scene, color, null, null, false));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { CrashGuard.Log("shot-fill", ex); Notice?.Invoke("채우지 못했습니다"); }
        finally { _working--; }
    }

    /// <summary>
    /// The pixels joined to the seed, side by side, whose colour stays within the tolerance of the
    /// seed's in every channel, alpha included.
    /// </summary>
    private static bool[] FloodMask(byte[] bgra, int width, int height, int seedX, int seedY, int tolerance)
    {
        // Uses an explicit stack over four neighbours. Each pixel is marked before it is pushed,
        // so it is pushed at most once. Every pixel is compared with the seed, not its neighbour,
        // so a slow gradient cannot creep in. With tolerance 8 and seed (10,20,30,255),
        // (15,20,30,255) joins and (19,20,30,255) does not.
        var mask = new bool[width * height];
        var seed = (seedY * width + seedX) * 4;
        bool Near(int pixel)
        {
            for (var c = 0; c < 4; c++)
                if (Math.Abs(bgra[pixel * 4 + c] - bgra[seed + c]) > tolerance) return false;
            return true;
        }
        var stack = new Stack<int>();
        void Visit(int nx, int ny)
        {
            if (nx < 0 || ny < 0 || nx >= width || ny >= height) return;
            var n = ny * width + nx;
            if (mask[n] || !Near(n)) return;
            mask[n] = true;
            stack.Push(n);
        }
        stack.Push(seedY * width + seedX);
        mask[seedY * width + seedX] = true;
        while (stack.Count > 0)
        {
            var p = stack.Pop();
            int x = p % width, y = p / width;
            Visit(x - 1, y);
            Visit(x + 1, y);
            Visit(x, y - 1);
            Visit(x, y + 1);
        }
        return mask;
    }

    private static (BitmapSource, Box)? FloodPicture(BitmapSource rendered, Box frame, double scale, Vec2 at, ShotColor color, bool again)
    {
        var bgra = new FormatConvertedBitmap(rendered, PixelFormats.Bgra32, null, 0);
        var width = bgra.PixelWidth; var height = bgra.PixelHeight;
        // The seed is clamped into the bitmap, so a point on the frame's far edge still maps to a
        // pixel.
        int seedX = Math.Clamp((int)Math.Floor((at.X - frame.X) * scale), 0, width - 1),
            seedY = Math.Clamp((int)Math.Floor((at.Y - frame.Y) * scale), 0, height - 1);
        var bytes = new byte[width * height * 4];
        bgra.CopyPixels(bytes, width * 4, 0);
        var seed = (seedY * width + seedX) * 4;
        // A repeated flood whose seed already has the colour's blue, green and red returns null.
        // Alpha is not compared.
        if (again && bytes[seed] == color.B && bytes[seed + 1] == color.G && bytes[seed + 2] == color.R) return null;
        var fill = FloodMask(bytes, width, height, seedX, seedY, FloodTolerance);
        // The seed is always in the mask, so this box is never empty.
        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0, o = 0; y < height; y++)
            for (int x = 0; x < width; x++, o++)
                if (fill[o]) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y); }
        int cropW = right - left + 1, cropH = bottom - top + 1;
        // Bytes outside the mask stay zero, which is transparent in Bgra32.
        var cropBytes = new byte[cropW * cropH * 4];
        for (int y = 0; y < cropH; y++)
            for (int x = 0; x < cropW; x++)
                if (fill[(y + top) * width + x + left])
                {
                    int p = (y * cropW + x) * 4;
                    (cropBytes[p], cropBytes[p + 1], cropBytes[p + 2], cropBytes[p + 3]) = (color.B, color.G, color.R, color.A);
                }
        var picture = BitmapSource.Create(cropW, cropH, 96, 96, PixelFormats.Bgra32, null, cropBytes, cropW * 4);
        picture.Freeze();
        // Pixel offsets go back to scene units, e.g. scale 2 and left 40 put the box at frame.X +
        // 20.
        return (picture, new Box(frame.X + left / scale, frame.Y + top / scale, cropW / scale, cropH / scale));
    }
    #endregion
}
