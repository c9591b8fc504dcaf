using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EVRARO.Shot;

public sealed class ShotCanvas : FrameworkElement
{
    private readonly VisualCollection _children;
    private readonly ContainerVisual _world = new();
    private readonly DrawingVisual _base = new();
    private readonly ContainerVisual _elements = new();
    private readonly DrawingVisual _draft = new();
    private readonly DrawingVisual _overlay = new();
    private ShotSession? _session;
    private readonly Dictionary<string, DrawingVisual> _visuals = [];
    private readonly HashSet<string> _culled = [];
    private readonly Dictionary<string, int> _levels = [];
    private readonly Dictionary<string, (ShotElement E, Box Painted, Box Cull)> _bounds = [];
    private readonly Dictionary<string, int> _steps = [];
    private PaintContext _paint = new(null, ShotScene.Empty(1, 1));
    private string? _hidden;
    private readonly Action<string, int, BitmapSource?> _decoded;
    private bool _settingUp;

    public ShotCanvas()
    {
        _world.Children.Add(_base); _world.Children.Add(_elements); _world.Children.Add(_draft);
        _children = new VisualCollection(this) { _world, _overlay };
        ClipToBounds = true; Focusable = true; FocusVisualStyle = null; AllowDrop = true;
        // Decodes finish off the UI thread, so results are marshalled back at Background priority.
        _decoded = (id, level, image) => Dispatcher.BeginInvoke(DispatcherPriority.Background, () => OnDecoded(id, level, image));
    }

    public double Zoom { get; private set; } = 1;
    public Vector Pan { get; private set; }
    /// <summary>Raised after each change of zoom or pan.</summary>
    public event Action? ViewChanged;
    public event Action? BaseImageChanged;
    public ShotSession? Session => _session;
    public BitmapSource? BaseImage => _paint.Base;
    public PaintContext Paint => _paint;
    public bool IsBoard => _session?.Scene.IsBoard ?? false;

    public const double MinZoom = 1.0 / 10, MaxZoom = 30;

    /// <summary>A board's sheet.</summary>
    private SolidColorBrush? _boardBrush;

    public void Attach(ShotSession session, BitmapSource? baseImage, (Vec2 Center, double Zoom)? view = null)
    {
        // Detaching first unhooks the previous session and empties every cache, so two sessions
        // never share visuals.
        Detach();
        _session = session;
        if (baseImage is not null && session.Scene.BaseOverride is null)
            ShotBaseImages.Remember(session.BasePng, baseImage);
        _paint = new(baseImage is null ? null : BaseFor(session, session.Scene), session.Scene) { Zoom = Zoom, Decoded = _decoded };
        _boardBrush = session.Scene.Background is { } sheet ? Freeze(new SolidColorBrush(ShotPainter.ToColor(sheet))) : null;
        session.Changed += OnSceneChanged;
        DrawBaseLayer(session.Scene);
        _autoFit = true;
        // While setting up the view, SetView skips the recull because RebuildAll right after draws
        // everything anyway.
        _settingUp = true;
        try
        {
            // A saved view is used only when the control already has a size; otherwise the frame
            // is fitted, with zoom held at or below 1.
            if (view is var (center, z) && ActualWidth > 0 && ActualHeight > 0) ShowView(center, z);
            else FitToView(1);
        }
        finally { _settingUp = false; }
        RebuildAll();
        InvalidateVisual();
    }

    public void Detach()
    {
        if (_session is not null) _session.Changed -= OnSceneChanged;
        _session = null;
        _paint = new(null, ShotScene.Empty(1, 1)) { Zoom = Zoom };
        _elements.Children.Clear();
        _visuals.Clear(); _culled.Clear(); _levels.Clear(); _bounds.Clear(); _steps.Clear();
        _boardBrush = null;
        // Opening and closing an empty render clears the base and draft drawings.
        using (var dc = _base.RenderOpen()) { }
        using (var dc = _draft.RenderOpen()) { }
        InvalidateOverlay(); InvalidateVisual();
    }

    private void OnSceneChanged(ShotChange change)
    {
        _paint.Scene = change.After;
        var scene = change.After;

        // The base decodes outside the scene and does not change with it; re-measuring every element on a selection, which changes nothing else, only stalls.
        if (!ReferenceEquals(change.Before.BaseOverride, scene.BaseOverride) && _paint.Base is not null)
        {
            if (_session is { } ses)
            {
                _paint.Base = BaseFor(ses, scene);
                _paint.ForgetEffects();
                DrawBaseLayer(scene);
                RebuildAll();
                BaseImageChanged?.Invoke();
                return;
            }
        }
        if (change.Before.BaseMask != scene.BaseMask || change.Before.Crop != scene.Crop)
            DrawBaseLayer(scene);

        int drawn = 0;
        bool imageChanged = false;
        if (change.Changed.Count > 0)
            foreach (var element in scene.Elements)
            {
                if (!change.Changed.Contains(element.Id)) continue;
                drawn++;
                imageChanged |= element.IsImage;
                Redraw(element);
            }

        // Each id in the changed set that is not in the new scene is cleared out of every cache
        // and its visual removed.
        if (drawn < change.Changed.Count) // Only a delete reaches here.
        {
            var kept = new HashSet<string>(scene.Elements.Length);
            foreach (var k in scene.Elements) kept.Add(k.Id);
            foreach (var id in change.Changed)
            {
                if (kept.Contains(id)) continue;

                // The cached element is preferred so an image that was drawn is still known to be
                // an image after it leaves the scene.
                var removed = _bounds.TryGetValue(id, out var prior) ? prior.E : change.Before.Find(id);
                imageChanged |= removed?.IsImage is true;
                _culled.Remove(id); _levels.Remove(id); _bounds.Remove(id); _steps.Remove(id);
                _paint.Forget(id);
                if (_visuals.Remove(id, out var visual)) _elements.Children.Remove(visual);
            }
        }

        // Renumbering runs before the mosaic pass and the reorder so steps that move get their new
        // numbers drawn.
        if (change.OrderChanged) Renumber(scene, change.Changed);

        // Mosaics are redrawn only on a board, and only when order or an image changed.
        if (scene.IsBoard && (change.OrderChanged || imageChanged) && scene.Elements.Any(m => m.Kind == ShotKind.Mosaic))
        {
            // A mosaic pixelates what lies beneath it, so a reorder or a changed image redraws the other mosaics too.
            foreach (var m in scene.Elements)
                if (m.Kind == ShotKind.Mosaic && !change.Changed.Contains(m.Id)) Redraw(m);
        }

        if (change.OrderChanged) Reorder(scene);
        // After drawing side effects; the renumber and half the redraws land after a deferred call here runs, and the point has moved on by then.
        InvalidateOverlay();
    }

    /// <summary>The recipe is one whole, so it redraws whole.</summary>
    private void DrawBaseLayer(ShotScene scene)
    {
        using var dc = _base.RenderOpen();
        // Unset until the base is decoded off the recipe's off-disk pixels, which run seconds on a tall roll; never repainting from a step earlier.
        if (BaseImage is not { } baseSource) return;
        if (scene.FrameBeyondBase)
            dc.DrawRectangle(Checker, null, new Rect(scene.Frame.X, scene.Frame.Y, scene.Frame.Width, scene.Frame.Height));
        else if (scene.BaseCleared)
            dc.DrawRectangle(Checker, null, new Rect(0, 0, scene.BaseWidth, scene.BaseHeight));
        // A clear makes the shown shot's own background transparent for that one window; the next shot repaints again.
        if (scene.BaseCleared) return;

        ShotPainter.DrawBase(dc, baseSource, scene);
    }

    private static BitmapSource? BaseFor(ShotSession session, ShotScene scene) =>
        ShotBaseImages.Get(scene.BaseOverride?.Bytes ?? session.BasePng);

    /// <summary>Shows other base pixels in place of the scene's own; null goes back to the scene's base.</summary>
    public void ShowBasePreview(BitmapSource? image)
    {
        var session = _session;
        if (session is null || _paint.Base is null) return;
        _paint.Base = image ?? BaseFor(session, session.Scene);
        _paint.ForgetEffects();
        DrawBaseLayer(session.Scene);
        RebuildAll();
    }

    /// <summary>Shows other pixels for one image file; redraws the elements of both the new and the previous preview file.</summary>
    public void ShowImagePreview(string? fileId, BitmapSource? image)
    {
        var session = _session; if (session is null) return;
        var previous = _paint.Preview?.Id;
        // A preview needs both a file id and pixels; either missing clears it.
        _paint.Preview = fileId is null || image is null ? null : (fileId, image);
        foreach (var e in session.Scene.Elements)
            if (e.FileId is { } file && (file == fileId || file == previous)) Redraw(e);
    }

    /// <summary>A checker shows through where the frame reaches past the base or the base is cleared.</summary>
    private static DrawingBrush MakeChecker()
    {
        var dark = Freeze(new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)));
        var light = Freeze(new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A)));
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawRectangle(dark, null, new Rect(0, 0, 32, 32));
            // Two 16-pixel squares over a 32-pixel tile make the checker, tiled in absolute units.
            dc.DrawRectangle(light, null, new Rect(0, 0, 16, 16));
            dc.DrawRectangle(light, null, new Rect(16, 16, 16, 16));
        }
        return Freeze(new DrawingBrush(group)
        {
            TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 32, 32),
            ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None,
        });
    }

    private void OnDecoded(string id, int level, BitmapSource? image)
    {
        var session = _session; if (session is null) return;
        // Every element of one window lands together, so leaving this one would paint the old level over it until the next redraw.
        if (image is not null) _paint.Fresh = (id, level, image);
        try
        {
            foreach (var e in session.Scene.Elements)
                if (e.FileId == id && !_culled.Contains(e.Id) && _levels.GetValueOrDefault(e.Id, -1) == level) Redraw(e);
        }
        finally { _paint.Fresh = null; }
        InvalidateDraft();
    }

    /// <summary>Blocks until nothing is queued or decoding, for up to 30 seconds, then lets the decoded callbacks land.</summary>
    public void WaitForImages()
    {
        ShotImages.WaitIdle(30000);
        // An empty call at ApplicationIdle returns only after the Background-priority decode
        // callbacks queued before it have run.
        Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle); // Lands the decoded callbacks queued above ApplicationIdle.
    }

    private void RebuildAll()
    {
        _elements.Children.Clear();
        _visuals.Clear(); _culled.Clear(); _levels.Clear(); _bounds.Clear(); _steps.Clear();
        if (_session is null) return;
        foreach (var e in _session.Scene.Elements) Redraw(e);
        Renumber(_session.Scene, null);
        Reorder(_session.Scene);
        InvalidateOverlay();
    }

    /// <summary>Counter badges number across each other, so retyping one must restamp the rest; the drawn-set is just to avoid a repaint.</summary>
    private void Renumber(ShotScene scene, IReadOnlySet<string>? drawn)
    {
        var numbers = ShotGeometry.StepNumbers(scene);
        foreach (var e in scene.Elements)
            if (e.Kind == ShotKind.Step)
            {
                int n = numbers[e.Id];
                bool same = _steps.TryGetValue(e.Id, out int known) && known == n;
                _steps[e.Id] = n;
                // A step whose number changed is redrawn unless it was already drawn in this
                // change.
                if (!same && drawn is not null && !drawn.Contains(e.Id)) Redraw(e);
            }
    }

    private (ShotElement E, Box Painted, Box Cull) Measured(ShotElement e)
    {
        if (_bounds.TryGetValue(e.Id, out var cached) && ReferenceEquals(cached.E, e)) return cached;
        var painted = ShotGeometry.RotatedBounds(e);
        // The cull box grows the rotated bounds by half the stroke, a minimum-zoom sliver and any
        // arrow head, times 1.5; e.g. stroke 4 with no heads grows each side by 1.5 × (2 + 0.1) =
        // 3.15.
        var cull = painted.Inflate(1.5 * (e.Style.StrokeWidth / 2 + MinZoom + (ShotGeometry.HasHeads(e) ? ShotGeometry.ArrowHeadLength(e) : 0)));
        return _bounds[e.Id] = (e, ShotGeometry.PaintBounds(e), cull);
    }

    public ShotElement? HitTop(ShotScene scene, Vec2 point, double slack, IReadOnlySet<string>? selected = null)
    {
        // Only elements whose grown cull box holds the point reach the exact hit test, which keeps
        // a click over a full scene cheap.
        bool Close(ShotElement e) { var b = Measured(e).Cull; return b.Inflate(1.5 * slack).Contains(point); }
        var elements = scene.Elements;
        // Walks from the top of the stacking order down, so the element drawn last wins the hit.
        for (int i = elements.Length - 1; i >= 0; i--)
        {
            var e = elements[i];
            if (e is null || e.Locked || e.Hidden || e.ContainerId is not null || !Close(e)) continue;
            if (ShotGeometry.Hit(e, point, slack)) return e;
        }
        // A second pass, only for selected elements, finds ones the first pass skipped, including
        // those inside a container.
        if (selected is not { Count: > 0 }) return null;
        for (int i = elements.Length - 1; i >= 0; i--)
        {
            var e = elements[i];
            if (e is null || e.Locked || e.Hidden || !selected.Contains(e.Id) || !Close(e)) continue;
            if (ShotGeometry.Hit(e, point, slack, true)) return e; // A line's interior belongs to whatever it is drawn over.
        }
        return null;
    }

    private void Redraw(ShotElement e)
    {
        if (!_visuals.TryGetValue(e.Id, out var visual))
        {
            visual = new DrawingVisual();
            _visuals[e.Id] = visual;
            _elements.Children.Add(visual);
        }
        DrawCount++;
        using var dc = visual.RenderOpen();
        // A culled element keeps its visual but with an empty drawing, and drops its detail level
        // and held image so nothing stale repaints when it scrolls back in.
        if (!InView(e, VisibleOrAll()))
        {
            _culled.Add(e.Id);
            _levels.Remove(e.Id);
            _paint.Held.Remove(e.Id);
            return;
        }
        _culled.Remove(e.Id);
        // The level is recorded before painting so a later decode is matched to the level this
        // draw asked for.
        if (e.IsImage && _paint.Scene.FileOf(e) is { } file) _levels[e.Id] = ShotImages.LevelFor(e, file, Zoom);
        if (e.Id != _hidden) ShotPainter.Draw(dc, e, _paint);
    }

    private bool InView(ShotElement e, Box? view) => view is not { } v || v.Intersects(Measured(e).Painted);

    /// <summary>
    /// With no layout size yet nothing is culled; otherwise half a screen of margin on each side
    /// keeps a short scroll from showing blank edges.
    /// </summary>
    private Box? VisibleOrAll() => ActualWidth <= 0 || ActualHeight <= 0 ? null : VisibleScene(0.5);
    /// <summary>The screen's bounds in scene space, grown by <paramref name="margin"/> (a fraction) each way for what culling keeps roomy.</summary>
    public Box VisibleScene(double margin = 0)
    {
        // Two opposite corners in screen space map to the scene; a margin of 0.5 gives a box twice
        // the screen's size in each direction.
        var a = ToScene(new Point(-ActualWidth * margin, -ActualHeight * margin));
        var b = ToScene(new Point(ActualWidth * (1 + margin), ActualHeight * (1 + margin)));
        return Box.FromPoints(a, b);
    }

    public int CulledCount => _culled.Count;
    public int DrawCount { get; private set; }

    /// <summary>Redrawn on zoom and scroll: above an image's finest level only what is on screen shows, so scrolling into view must bring it.</summary>
    private void Recull()
    {
        var session = _session; if (session is null) return;
        var view = VisibleOrAll();
        foreach (var e in session.Scene.Elements)
        {
            bool inView = InView(e, view);
            if (_culled.Contains(e.Id))
            {
                if (inView) Redraw(e);
            }
            else if (!inView)
                Redraw(e);
            else if (e.IsImage && _paint.Scene.FileOf(e) is { } file
                && _levels.GetValueOrDefault(e.Id, -1) != ShotImages.LevelFor(e, file, Zoom))
                Redraw(e);
        }
        // Queued decodes for levels or files no longer on screen are dropped so the queue does not
        // spend time on images out of view.
        if (!ShotImages.HasQueued) return;

        var wanted = new HashSet<(string File, int Level)>();
        foreach (var e in session.Scene.Elements)
            if (e.FileId is { } id && !_culled.Contains(e.Id) && _levels.TryGetValue(e.Id, out int lv))
                wanted.Add((id, lv));
        ShotImages.DropQueued(_decoded, wanted);
        InvalidateDraft();
    }

    /// <summary>Hides one element for the preview; redrawn on change, since culled ones would hold on to the drawing before this one moved.</summary>
    public void SetHidden(string? id)
    {
        var previous = _hidden;
        _hidden = id;
        foreach (var changed in new[] { previous, id })
            if (changed is not null && _session?.Scene.Find(changed) is { } e) Redraw(e);
    }

    /// <summary>Rearranges the existing drawing visuals, which only a raise or lower of across many needs; a visual that has not moved is left alone.</summary>
    private void Reorder(ShotScene scene)
    {
        int prefix = 0;
        bool sorted = true;
        foreach (var e in scene.Elements)
        {
            if (!_visuals.TryGetValue(e.Id, out var visual)) continue;
            // Checks whether the visuals already sit in scene order as a prefix of the children;
            // the first mismatch stops the scan.
            sorted = prefix < _elements.Children.Count && ReferenceEquals(_elements.Children[prefix++], visual);
            if (!sorted) break;
        }
        // When every child already matches the scene order the visual tree is left untouched.
        if (sorted && prefix == _elements.Children.Count) return; // Drawn for those elements already; an order glitch read better than a remove-add per visual.
        _elements.Children.Clear();
        foreach (var e in scene.Elements)
            if (_visuals.TryGetValue(e.Id, out var visual)) _elements.Children.Add(visual);
    }

    public void InvalidateOverlay()
    {
        using var dc = _overlay.RenderOpen();
        OverlayPainter?.Invoke(dc);
    }

    /// <summary>Shown above elements below the overlay chrome, so selection handles stay on top of the shape they grip.</summary>
    public void InvalidateDraft()
    {
        using var dc = _draft.RenderOpen();
        DraftPainter?.Invoke(dc);
    }

    public System.Action<DrawingContext>? OverlayPainter { get; set; }
    public System.Action<DrawingContext>? DraftPainter { get; set; }

    public Vec2 ToScene(Point screen) => new((screen.X - Pan.X) / Zoom, (screen.Y - Pan.Y) / Zoom);
    public Point ToScreen(Vec2 scene) => new(scene.X * Zoom + Pan.X, scene.Y * Zoom + Pan.Y);

    /// <summary>Fits the frame into the window with a margin, no closer than <paramref name="maxZoom"/>; an empty board shows at full size.</summary>
    public void FitToView(double maxZoom = MaxZoom)
    {
        if (_session is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        var scene = _session.Scene;
        if (scene.IsBoard && scene.Elements.IsEmpty)
        {
            // Zoom 1 with the pan at the window's middle puts the scene origin at the center.
            SetView(1, new(ActualWidth / 2, ActualHeight / 2));
            // Auto-fit stays on only when the caller capped zoom at 1, as Attach and a resize do.
            _autoFit = maxZoom <= 1;
            return;
        }
        var f = scene.Frame;
        // The 48 is the 24-pixel margin on both sides; Math.Max(1, …) keeps a zero-width or
        // zero-height frame from dividing by zero.
        double z = Math.Min((ActualWidth - 48) / Math.Max(1, f.Width), (ActualHeight - 48) / Math.Max(1, f.Height));
        z = Math.Clamp(Math.Min(z, maxZoom), MinZoom, MaxZoom);
        var pan = new Vector((ActualWidth - f.Width * z) / 2 - f.X * z, (ActualHeight - f.Height * z) / 2 - f.Y * z);
        // Centers the frame with 24 pixels of margin each side; e.g. a 1000×500 frame at z 0.5 in
        // a 548×548 window pans to x 24 and y 149.
        SetView(z, pan);
        _autoFit = maxZoom <= 1;
    }

    public void ZoomAt(Point screen, double zoom)
    {
        // Keeps the scene point under the cursor fixed on screen while the zoom changes.
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        var s = ToScene(screen);
        SetView(zoom, new Vector(screen.X - s.X * zoom, screen.Y - s.Y * zoom));
        _autoFit = false;
    }

    public void PanBy(Vector by) { SetView(Zoom, Pan + by); _autoFit = false; }
    public void CenterOn(Vec2 scene) => ShowView(scene, Zoom);

    /// <summary>Centers the view on a scene point at the given zoom.</summary>
    public void ShowView(Vec2 center, double zoom)
    {
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        SetView(zoom, new(ActualWidth / 2 - center.X * zoom, ActualHeight / 2 - center.Y * zoom));
        _autoFit = false;
    }

    private void SetView(double zoom, Vector pan)
    {
        Zoom = zoom; Pan = pan; _paint.Zoom = zoom;
        _world.Transform = new MatrixTransform(zoom, 0, 0, zoom, pan.X, pan.Y);
        // At 2× and above, pixels show as sharp blocks; below that Fant keeps downscaled images
        // smooth.
        var scaling = zoom >= 2 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant;
        RenderOptions.SetBitmapScalingMode(_base, scaling);
        RenderOptions.SetBitmapScalingMode(_elements, scaling);
        if (!_settingUp) Recull(); // Also on a pan, which changes what is on screen.
        InvalidateOverlay();
        if (_showGrid) InvalidateVisual();
        ViewChanged?.Invoke();
    }

    private static readonly SolidColorBrush Backdrop = Freeze(new SolidColorBrush(Color.FromRgb(0x12, 0x12, 0x12)));
    private static readonly Pen GridPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF))), 1));
    private static readonly Pen GridMajorPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF))), 1));
    private static readonly DrawingBrush Checker = MakeChecker();

    public bool ShowGrid { get => _showGrid; set { _showGrid = value; InvalidateVisual(); } }
    private bool _showGrid;

    /// <summary>Follows the fit while the preview keeps asking for one; the first zoom by hand keeps the user's view.</summary>
    private bool _autoFit = true;

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // A user-chosen view is kept across a resize, but what is on screen changes, so culling
        // and the overlay rerun.
        if (_autoFit) FitToView(1); else { Recull(); InvalidateOverlay(); }
    }
    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];
    protected override Size MeasureOverride(Size available) =>
        new(double.IsInfinity(available.Width) ? 0 : available.Width, double.IsInfinity(available.Height) ? 0 : available.Height);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(_boardBrush ?? Backdrop, null, new Rect(RenderSize));
        if (_showGrid && _session is not null) DrawGrid(dc);
    }

    /// <summary>Steps up by 5× while lines would fall closer than 8 pixels; every fifth line is brighter.</summary>
    private void DrawGrid(DrawingContext dc)
    {
        double step = 20;
        while (step * Zoom < 8) step *= 5;
        var v = VisibleScene();
        double major = step * 5;
        for (double x = Math.Floor(v.X / step) * step; x <= v.Right; x += step)
        {
            // Rounding then adding half a pixel centers the 1-pixel line on a device pixel so it
            // draws sharp.
            double sx = Math.Round(x * Zoom + Pan.X) + 0.5;
            // A line is major when x is a whole multiple of five steps, within a tolerance for
            // floating-point drift.
            dc.DrawLine(Math.Abs(x / major - Math.Round(x / major)) < 1e-6 ? GridMajorPen : GridPen, new Point(sx, 0), new Point(sx, ActualHeight));
        }
        for (double y = Math.Floor(v.Y / step) * step; y <= v.Bottom; y += step)
        {
            double sy = Math.Round(y * Zoom + Pan.Y) + 0.5;
            dc.DrawLine(Math.Abs(y / major - Math.Round(y / major)) < 1e-6 ? GridMajorPen : GridPen, new Point(0, sy), new Point(ActualWidth, sy));
        }
    }

    // The canvas is the whole stage; the native transparency hit-test would pass drags over the clear backdrop through to what is behind.
    protected override HitTestResult? HitTestCore(PointHitTestParameters parameters) =>
        new PointHitTestResult(this, parameters.HitPoint);

    private static T Freeze<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }
}
