/*
 * Keeps a chosen area on the canvas as a bounding box, optional polygon rings and an inverted
 * flag, and grows or cuts it with rectangles and lasso outlines. CombineArea turns the current
 * area and the new shape into WPF geometry, combines them, and flattens the result back into rings
 * whose bounds become the box. A single ring that exactly fills its bounds is stored with no
 * rings, so the area counts as a plain rectangle. After each change the overlay is redrawn and
 * StepArea hands the area to the session, except while a gesture runs or ends. RenderRegion and
 * CopyArea turn the area into a clipped bitmap, and AreaHit, AreaCopyHit and CopySources decide
 * which point and which layers a copy uses.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace EVRARO.Shot;

/// <summary>
/// 캔버스를 다루는 곳이다 · 어떤 도구를 골랐는지에 따라 끌기가 도형을 만들든 잡아 옮기든 뜻이 바뀐다 · 창은 이 손잡이를 용도에 따라 고르기만 한다.
/// </summary>
public sealed partial class ShotEditor {
    /// <summary>
    /// Bounding box of the chosen area in scene units, or null for no area; SetArea and LoadArea
    /// clear the rings and inversion together with it.
    /// </summary>
    Box? _area;
    /// <summary>
    /// Outline rings of the area; null means the area is exactly the rectangle in _area.
    /// </summary>
    Vec2[][]? _areaRings;
    (Box area, Vec2[][]? rings, bool inverted)? _lastArea;

    /// <summary>영역을 고를 때 골라 두었던 도형 이름들.</summary>
    HashSet<string>? _areaLayers;

    (Box area, Vec2[][]? rings, bool inverted, HashSet<string> layers)? _lifted;
    /// <summary>
    /// While true, StepArea passes nothing to the session.
    /// </summary>
    bool _endingGesture;
    /// <summary>
    /// Busy reports true whenever this count is above zero.
    /// </summary>
    int _working;

    (BitmapSource picture, Box box)? _liftDraft;
    Vec2 _liftOffset;

    /// <summary>
    /// Absolute tolerance used when combining and flattening area geometry, and when IsBox compares
    /// ring area with box area.
    /// </summary>
    const double AreaTolerance = .01;

    Pen _antsFront = null!;

    /// <summary>개미 행진이 도는 중인가.</summary>
    bool _antsMarching;

    const double AreaStrokeWidth = 5;

    const double CropGrab = 8, CropMinSize = 4;

    /// <summary>
    /// 캡처한 사진을 다루는 곳이다 · 화면에 올리는 일과 형태를 고르는 일은 창이 맡지만 사진을 그리는 일과 글자를 놓는 일은 이 손잡이가 맡는다.
    /// </summary>
    readonly ShotCanvas _canvas;
    readonly Canvas _textLayer;

    Gesture? _gesture;
    MouseButton _gestureButton;
    bool _spaceHeld;
    Point _lastScreen;

    public const double StrokeMin = 1, StrokeMax = 20;

    double? _strokeScreen;
    int _smoothing;
    float? _stylusPressure;
    ShotSession? _watched;
    List<Vec2>? _linear;
    int _linearSeed;
    Vec2 _linearCursor;
    ShotSnapTargets? _linearTargets;

    Box? _cropDraft;
    bool _cropClicked;

    TextBox? _typing;
    ShotElement? _typingElement;

    internal const double BoundPadding = 5;
    const double EdgeBand = 48;
    const double EdgePanMax = 1200;
    const double EdgePanSnapGap = 200;
    DispatcherTimer? _edgePan;
    TimeSpan _edgePanLast;
    double _edgePanned;

    Action<ShotColor?, bool>? _colorSampler;

    const int FloodTolerance = 32;
    const string LockedNotice = "잠긴 도형입니다 · 잠금을 풀고 채웁니다";
    (ShotScene Scene, ShotColor Color, Box? Area, Vec2[][]? Rings, bool Inverted)? _lastFill;
    const string FillChanged = "채우는 동안 작도가 바뀌어 그만뒀습니다 · 다시 해 주세요";

    const double FrameGripGap = 5;
    const double FrameGripArm = 14;
    const double FrameGripReach = 18;
    const double FrameSnap = 8;

    public const string ClipboardFilesFormat = "EVRARO.Shot.Files";
    const int MaxDroppedFiles = 50;

    string? _cropId;

    public const string DragOutFormat = "EVRARO.Shot.DragOut";
    const string DragOutPrefix = "ax-board-drag-";
    bool _draggingOut;

    public const string ClipboardFormat = "EVRARO.Shot.Elements";
    static ShotStyle _copiedStyle;
    static int _pasteCount;
    (ShotNewLayer, HashSet<string>)? _layerBeforeDraw;
    public const int PasteLineChars = 100;
    public const int PasteMaxChars = 20000;
    ShotElement? _typingBeforePaste;

    const double MidpointSize = 7;
    string? _pointEditId;

    const double HandleSize = 9;
    const double RotateGap = 18;
    const double EdgeGrab = 4;

    string? _editingGroup;
    Box? _marquee;
    ImmutableHashSet<string>? _autoSelection;

    const double SnapMark = 3.5;
    bool _snapEnabled;
    ShotSnapResult _snapShown;

    TextBox? _stepBox;
    string? _stepId;

    [DllImport("user32.dll")]
    static extern nint MonitorFromPoint(NativePoint point, uint flags);

    /// <summary>
    /// 고른 영역 · 직사각형을 그릴 때의 시작점에서 끌어 놓은 점까지 감싼다 · 점을 찍듯 누른 채 놓으면 작은 직사각형 하나가 된다.
    /// 둥글게 두른 모양은 <see cref="AreaPath"/> 에 따로 들어간다 · 모양이 없으면 영역은 언제나 직사각형이다.
    /// </summary>
    public Box? Area => _area;

    /// <summary>
    /// 고른 영역의 모양 · 고리가 하나뿐일 때만 그 고리를 돌려준다.
    /// </summary>
    public IReadOnlyList<Vec2>? AreaPath { get { var rings = _areaRings; return rings is { Length: 1 } ? rings[0] : null; } }

    /// <summary>
    /// 고른 영역의 모양 전부 · 모양이 없으면 null 이다.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Vec2>>? AreaRings => _areaRings;

    public AreaMode AreaOption { get; set; }

    public bool AreaInverted { get; private set; }

    /// <summary>
    /// When true, OffUi runs work at once on the calling thread and returns a finished task;
    /// otherwise the work goes to Task.Run.
    /// </summary>
    public static bool InlineWork { get; set; }

    static Task<T> OffUi<T>(Func<T> work) => InlineWork ? Task.FromResult(work()) : Task.Run(work);

    public bool Busy => _working > 0;

    void StepArea()
    {
        // Nothing is handed over during a gesture or while one ends, so only settled areas reach
        // the session; a missing area is passed as null.
        if (_gesture != null || _endingGesture || Session is not { } session) return;
        session.StepArea(_area is { } box ? new ShotArea(box, _areaRings, AreaInverted) : null);
    }

    /// <summary>
    /// 되살린 영역을 적는다.
    /// </summary>
    void LoadArea(ShotArea? area)
    {
        if (area is { } a)
        {
            _area = a.Box;
            _areaRings = a.Rings;
            AreaInverted = a.Inverted;
        }
        else { _area = null; _areaRings = null; AreaInverted = false; }
        // With no area, the layer names taken for it are dropped; with an area, the crop draft is
        // cleared when CropDraftIsWhole holds.
        if (_area is null) _areaLayers = null;
        else
            if (CropDraftIsWhole) _cropDraft = null;
        // With no area under the crop tool, the whole crop box is shown again.
        if (_area is null && _tool == ShotTool.Crop) ShowWholeCropBox();
        _canvas.InvalidateOverlay();
        SelectionChanged?.Invoke();
    }

    void TakeSelectionForArea()
    {
        // An empty selection leaves _areaLayers as it was; otherwise the selection, with bound
        // text and expanded through ShotLayers, becomes the area's layers and the selection is
        // cleared.
        if (Session is not { Selection.IsEmpty: false } session) return;
        _areaLayers = ShotLayers.Expand(session.Scene, WithBoundText(session.Selection));
        _editingGroup = null;
        session.Select([]);
    }

    /// <summary>
    /// The area is remembered before it is dropped, so Reselect can bring it back.
    /// </summary>
    public void ClearArea() { RememberArea(); DropArea(); }

    /// <summary>다시 고를 수 있게 지금 영역을 적어 둔다.</summary>
    void RememberArea()
    {
        // Only an existing area overwrites _lastArea, so clearing twice keeps the older area.
        if (_area is { } area) _lastArea = (area, _areaRings, AreaInverted);
    }

    /// <summary>
    /// 영역을 지운다 · 잘림 도구라면 온 틀을 다시 보인다.
    /// </summary>
    void DropArea()
    {
        SetArea(null, false);
        if (_tool == ShotTool.Crop) ShowWholeCropBox();
    }

    public void Reselect()
    {
        // _lastArea is not cleared, so Reselect can be repeated; PutArea sets the fields directly,
        // without clipping to the frame.
        if (_lastArea is not { } area) { Notice?.Invoke("다시 고를 영역이 없습니다"); return; }
        PutArea(area);
        TakeSelectionForArea();
        _canvas.InvalidateOverlay();
        StepArea();
    }

    /// <summary>
    /// 지금 영역을 모양과 반전까지 담은 값이다.
    /// </summary>
    (Box area, Vec2[][]? rings, bool inverted)? CurrentArea
        => _area is { } box ? (box, _areaRings, AreaInverted) : default((Box, Vec2[][]?, bool)?);

    /// <summary>
    /// Leaves _areaLayers as it is; callers take a fresh selection afterwards.
    /// </summary>
    void PutArea((Box area, Vec2[][]? rings, bool inverted) area)
    {
        (_area, _areaRings, AreaInverted) = (area.area, area.rings, area.inverted);
    }
    /// <summary>
    /// 보드에서는 고른 영역을 아주 넓은 범위에 묶고, 그 밖에서는 작도 틀에 묶는다.
    /// </summary>
    static Box AreaLimit(ShotScene scene) => scene.IsBoard
        ? new Box(-1e7, -1e7, 2e7, 2e7)
        : scene.Frame;

    static Rect ToRect(Box box) => new(box.X, box.Y, box.Width, box.Height);

    public Geometry? AreaGeometry => ChosenArea();

    Geometry? ChosenArea()
    {
        // Returns null without a session or an area; an inverted area becomes the scene frame
        // minus the chosen shape.
        if (Session is not { } session || (_area is not { } box)) return null;
        Geometry area = _areaRings is { } rings
            ? Polygons(rings.Select(ring => ring.Select(p => new Point(p.X, p.Y))))
            : new RectangleGeometry(ToRect(box));
        return AreaInverted
            ? Geometry.Combine(new RectangleGeometry(ToRect(session.Scene.Frame)), area, GeometryCombineMode.Exclude, null,
                AreaTolerance, ToleranceType.Absolute)
            : area;
    }

    public void CombineArea(Box box, AreaMode mode) => CombineArea(new RectangleGeometry(ToRect(box)), mode);

    public void CombineLasso(IEnumerable<Vec2> points, AreaMode mode)
        => CombineArea(Polygon(points.Select(p => new Point(p.X, p.Y))), mode);

    /// <summary>
    /// Puts a new area in place of the chosen one, or none; a new one is cut to the frame like any
    /// other and may be inverted.
    /// </summary>
    void SetArea(Box? area, bool inverted)
    {
        // A box goes through CombineArea with Replace, which clips it to the frame and resets
        // inversion, so inversion is applied again afterwards.
        if (area is { } box)
        {
            CombineArea(box, AreaMode.Replace);
            // CombineArea may have cleared the area when nothing was left, so inversion is applied
            // only if an area survived.
            if (inverted && _area is not null) InvertArea();
            return;
        }
        (_area, _areaRings, AreaInverted, _areaLayers) = (null, null, false, null);
        _canvas.InvalidateOverlay();
        StepArea();
    }

    void SetLasso(List<Vec2> points, bool inverted)
    {
        CombineLasso(points, AreaMode.Replace);
        if (inverted && _area is not null) InvertArea();
    }

    void CombineArea(Geometry shape, AreaMode mode)
    {
        if (Session is not { } session) return;
        // Outside boards every new shape is cut to the scene frame before it is combined.
        if (!session.Scene.IsBoard)
            shape = Geometry.Combine(shape, new RectangleGeometry(ToRect(session.Scene.Frame)), GeometryCombineMode.Intersect, null,
                AreaTolerance, ToleranceType.Absolute);
        var current = ChosenArea();
        // Subtract or intersect with no current area does nothing and gives no notice.
        if (current is null && mode is AreaMode.Subtract or AreaMode.Intersect) return;
        var combined = current is null || mode == AreaMode.Replace
            ? shape
            : Geometry.Combine(current, shape, mode switch
            {
                AreaMode.Add => GeometryCombineMode.Union,
                AreaMode.Subtract => GeometryCombineMode.Exclude,
                _ => GeometryCombineMode.Intersect,
            }, null, AreaTolerance, ToleranceType.Absolute);
        var rings = RingsOf(combined);
        // An empty result, or bounds under one unit wide or tall, clears the area; for example,
        // subtracting the whole area leaves no rings.
        if (rings.Length == 0 || BoundsOf([.. rings.SelectMany(r => r)]) is not { Width: >= 1, Height: >= 1 } box)
        {
            // ClearArea remembers the area from before this combine, so Reselect restores it.
            ClearArea();
            Notice?.Invoke("남은 영역이 없습니다");
            return;
        }
        _area = box;
        // A 100 × 50 rectangle flattens to four corners with area 5000, which equals 100 × 50, so
        // it is stored as a plain box with no rings.
        _areaRings = rings is [var only] && IsBox(only, box) ? null : rings;
        AreaInverted = false;
        TakeSelectionForArea();
        Notice?.Invoke($"영역 {box.Width:0} × {box.Height:0} · Shift 더하기 · Alt 빼기 · Alt+Delete 전경색 · Ctrl+Delete 배경색 채우기");
        _canvas.InvalidateOverlay();
        StepArea();
    }

    /// <summary>
    /// Flattening turns curves into line and polyline segments, so every figure becomes a list of
    /// corner points.
    /// </summary>
    static Vec2[][] RingsOf(Geometry geometry)
    {
        var rings = new List<Vec2[]>();
        foreach (var figure in geometry.GetFlattenedPathGeometry(AreaTolerance, ToleranceType.Absolute).Figures)
        {
            var ring = new List<Vec2>();
            AddRingPoint(ring, figure.StartPoint);
            foreach (var segment in figure.Segments)
            {
                if (segment is LineSegment line) AddRingPoint(ring, line.Point);
                else if (segment is PolyLineSegment poly)
                    foreach (var point in poly.Points) AddRingPoint(ring, point);
            }
            // A closing point that repeats the first point is removed, so the ring has no
            // duplicate corner.
            if (ring.Count > 1 && ring[^1] == ring[0]) ring.RemoveAt(ring.Count - 1);
            // Rings with fewer than three points or under half a square unit of area are dropped
            // as slivers.
            if (ring.Count >= 3 && Math.Abs(RingArea(ring)) >= .5) rings.Add([.. ring]);
        }
        return [.. rings];
    }

    /// <summary>A ring takes a point unless it repeats the one before it.</summary>
    static void AddRingPoint(List<Vec2> ring, Point point)
    {
        var at = new Vec2(point.X, point.Y);
        if (ring.Count == 0 || ring[^1] != at) ring.Add(at);
    }

    /// <summary>
    /// Shoelace formula giving a signed area whose sign follows the winding, so callers take Abs;
    /// the square (0,0),(2,0),(2,2),(0,2) gives (0+0+4+4)/2 = 4.
    /// </summary>
    static double RingArea(IReadOnlyList<Vec2> ring)
    {
        double sum = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            sum += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y;
        return sum / 2;
    }

    /// <summary>
    /// A four-point ring whose area matches the area of its bounds fills that box.
    /// </summary>
    static bool IsBox(Vec2[] ring, Box bounds)
        => ring.Length == 4 && Math.Abs(Math.Abs(RingArea(ring)) - bounds.Width * bounds.Height) < AreaTolerance;

    void NudgeArea(Vec2 by)
    {
        // The delta is clamped so the box stays inside AreaLimit; with a frame 0–100 and a box at
        // X 90, width 5, a nudge of 20 becomes 5.
        if (Session is not { } session || _area is not { } box) return;
        var limit = AreaLimit(session.Scene);
        var delta = new Vec2(Math.Clamp(by.X, limit.X - box.X, limit.Right - box.Right), Math.Clamp(by.Y, limit.Y - box.Y, limit.Bottom - box.Bottom));
        _area = box with { X = box.X + delta.X, Y = box.Y + delta.Y };
        _areaRings = Shifted(_areaRings, delta);
        _canvas.InvalidateOverlay();
    }

    /// <summary>
    /// Null rings stay null, and every point moves by the same delta.
    /// </summary>
    static Vec2[][]? Shifted(Vec2[][]? rings, Vec2 delta)
        => rings?.Select(ring => ring.Select(p => p + delta).ToArray()).ToArray();

    public void InvertArea()
    {
        if (_area is null)
        {
            Notice?.Invoke("고른 영역이 없습니다 · M · Shift+L 로 끌어 고른 뒤 Ctrl+Shift+I");
            return;
        }
        // Only the flag flips; the box and rings stay as they were.
        AreaInverted = !AreaInverted;
        _canvas.InvalidateOverlay();
        StepArea();
        Notice?.Invoke(AreaInverted ? "영역 반전 · 고른 자리 바깥이 영역입니다 · 다시 Ctrl+Shift+I 로 되돌림" : "영역 반전 풀림");
    }

    public BitmapSource? RenderArea() => _area is { } box ? RenderRegion(box, _areaRings, AreaInverted) : null;

    BitmapSource? RenderRegion(Box area, Vec2[][]? rings, bool inverted)
        => Session is { } session ? RenderRegion(session.Scene, _canvas.BaseImage, area, rings, inverted) : null;

    BitmapSource? RenderRegion(ShotScene source, BitmapSource? image, Box area, Vec2[][]? rings, bool inverted, double detail = 0)
    {
        // Without a base image only a board can be rendered.
        if (image is null && !source.IsBoard) return null;
        CommitText();
        var left0 = Math.Floor(area.X);
        var top0 = Math.Floor(area.Y);
        // The area grown outward to whole units; X 10.4 with width 5.2 becomes left 10 and right
        // 16, so width 6.
        var pixels = new Box(left0, top0, Math.Ceiling(area.Right) - left0, Math.Ceiling(area.Bottom) - top0);
        // For a board without inversion only the pixel box is painted; otherwise the whole scene
        // is rendered and cut afterwards.
        var scene = image is not null || inverted ? source : source with { Crop = pixels };
        var frame = scene.Frame;
        // A detail above 1 sets the scale; without a base image ShotPainter.FitScale picks it;
        // otherwise scale is 1.
        var scale = detail > 1 ? detail : image is null ? ShotPainter.FitScale(frame, 3.2e7) : 1;
        // The base image is reused as is when there are no elements, crop or mask and its pixel
        // size matches the frame.
        var asIs = detail <= 1 && image is not null && scene.Elements.Length == 0 && scene.Crop is null && scene.BaseMask is null
            && image.PixelWidth == frame.Width && image.PixelHeight == frame.Height;
        var rendered = asIs ? image! : detail > 1 ? ShotPainter.RenderDetail(scene, frame, scale) : ShotPainter.Render(scene, image, null, scale);
        int width = rendered.PixelWidth, height = rendered.PixelHeight;
        // Area edges become pixel columns and rows relative to the frame, scaled and clamped to
        // the rendered bitmap.
        var left = Math.Clamp((int)Math.Round((area.X - frame.X) * scale), 0, width);
        var top = Math.Clamp((int)Math.Round((area.Y - frame.Y) * scale), 0, height);
        var right = Math.Clamp((int)Math.Round((area.X + area.Width - frame.X) * scale), 0, width);
        var bottom = Math.Clamp((int)Math.Round((area.Y + area.Height - frame.Y) * scale), 0, height);
        // An empty cut yields null unless inverted, because an inverted result still covers the
        // whole bitmap.
        if (!inverted && (right - left < 1 || bottom - top < 1)) return null;
        var cut = new Int32Rect(left, top, right - left, bottom - top);
        // A plain, non-inverted rectangle is simply cropped, with no clip drawing.
        if (!inverted && rings is null)
        {
            var cropped = new CroppedBitmap(rendered, cut);
            cropped.Freeze();
            return cropped;
        }
        // Non-inverted output starts at the cut corner, so ring points and the image are shifted
        // back by it; inverted output keeps full size.
        var origin = inverted ? new Vector(0, 0) : new Vector(cut.X, cut.Y);
        Geometry shape = rings is not null
            ? Polygons(rings.Select(ring => ring.Select(p => new Point((p.X - frame.X) * scale - origin.X, (p.Y - frame.Y) * scale - origin.Y))))
            : new RectangleGeometry(new Rect(cut.X - origin.X, cut.Y - origin.Y, cut.Width, cut.Height));
        var outWidth = inverted ? width : cut.Width;
        var outHeight = inverted ? height : cut.Height;
        // Inverted, the clip is the whole bitmap minus the shape, so the chosen area stays
        // transparent in the Pbgra32 result.
        Geometry clip = inverted
            ? new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, width, height)), shape)
            : shape;
        clip.Freeze();
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushClip(clip);
            context.DrawImage(rendered, new Rect(-origin.X, -origin.Y, width, height));
            context.Pop();
        }
        // At 96 DPI one drawing unit maps to one pixel, so the output has exactly outWidth ×
        // outHeight pixels.
        var bitmap = new RenderTargetBitmap(outWidth, outHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    public bool CopyArea()
    {
        // Fails with no area or when rendering gives nothing, before the clipboard is touched.
        if (RenderArea() is not { } picture) return false;
        var data = new DataObject();
        data.SetImage(picture);
        // A PNG stream is added beside the bitmap so that transparent parts survive for readers of
        // that format.
        data.SetData("PNG", new MemoryStream(ShotPainter.EncodePng(picture)));
        if (!TrySetClipboard(data)) return false;
        Notice?.Invoke($"영역 그림을 클립보드에 복사 · {picture.PixelWidth} × {picture.PixelHeight}"
            + (AreaInverted ? " · 반전(고른 자리는 투명)" : _areaRings != null ? " · 고른 자리 바깥은 투명" : ""));
        return true;
    }

    static Box? Clip(Box box, Box frame)
    {
        var left = Math.Max(box.X, frame.X);
        var top = Math.Max(box.Y, frame.Y);
        var right = Math.Min(box.X + box.Width, frame.X + frame.Width);
        var bottom = Math.Min(box.Y + box.Height, frame.Y + frame.Height);
        // Boxes that only touch or do not overlap give null.
        return right > left && bottom > top ? new Box(left, top, right - left, bottom - top) : null;
    }

    static Box? BoundsOf(IReadOnlyList<Vec2> points)
    {
        // Empty input gives null instead of a box.
        if (points.Count == 0) return null;
        var left = points.Min(p => p.X);
        var top = points.Min(p => p.Y);
        var right = points.Max(p => p.X);
        var bottom = points.Max(p => p.Y);
        return new Box(left, top, right - left, bottom - top);
    }

    static StreamGeometry Polygon(IEnumerable<Point> points) => Polygons([points]);

    static StreamGeometry Polygons(IEnumerable<IEnumerable<Point>> rings)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var ring in rings)
            {
                var points = ring.ToList();
                if (points.Count == 0) continue;
                // Each ring becomes a closed, filled figure; StreamGeometry fills by the even-odd
                // rule, matching InRings.
                context.BeginFigure(points[0], true, true);
                context.PolyLineTo(points.Skip(1).ToList(), true, false);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// The cheap box test runs first; inversion is ignored here and handled in AreaCopyHit.
    /// </summary>
    bool AreaHit(Vec2 at)
        => _area is { } box && box.Contains(at) && (_areaRings is not { } rings || InRings(rings, at));

    /// <summary>
    /// Even-odd ray casting over all rings: every edge crossed by a rightward ray from the point
    /// flips the result, so a point inside a hole counts as outside.
    /// </summary>
    static bool InRings(Vec2[][] rings, Vec2 at)
    {
        var inside = false;
        foreach (var ring in rings)
        {
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                // The first test ensures the two Y values differ, so the division never divides by
                // zero.
                if (ring[i].Y > at.Y != ring[j].Y > at.Y
                    && at.X < (ring[j].X - ring[i].X) * (at.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            }
        }
        return inside;
    }

    bool AreaCopyHit(Vec2 at)
    {
        if (_area is null) return false;
        if (!AreaInverted) return AreaHit(at);
        // Inverted, a hit means inside the scene frame but outside the chosen shape.
        return Session is { } session && session.Scene.Frame.Contains(at) && !AreaHit(at);
    }

    /// <summary>
    /// Yields layer sets to copy from in order, with null meaning the base image.
    /// </summary>
    IEnumerable<HashSet<string>?> CopySources(ShotScene scene, Vec2 at, bool current)
    {
        // With current set, CurrentLayers decides alone when it is empty or when one of its ids is
        // still in the scene.
        if (current && CurrentLayers is { } layers && (layers.Count == 0 || layers.Any(id => scene.Find(id) is not null)))
        {
            if (layers.Count == 0)
            {
                if (_canvas.BaseImage is not null && !scene.BaseCleared) yield return null;
                yield break;
            }
            var chosen = layers.Where(id => scene.Find(id) is { Hidden: false } element && element.Kind != ShotKind.Mosaic).ToHashSet();
            if (chosen.Count > 0) yield return chosen;
            yield break;
        }
        // Otherwise the area's visible non-mosaic layers come first, then the topmost hit element,
        // then the base image.
        var usable = _areaLayers?.Where(id => scene.Find(id) is { Hidden: false } element && element.Kind != ShotKind.Mosaic).ToHashSet();
        if (usable is { Count: > 0 }) yield return usable;
        // Elements are walked from last to first, so the last one in the list that is hit at the
        // point wins, expanded to its related layers.
        foreach (var element in Enumerable.Reverse(scene.Elements))
        {
            if (element is { Hidden: false, ContainerId: null } && element.Kind != ShotKind.Mosaic && ShotGeometry.Hit(element, at, Slack, false)
                && usable?.Contains(element.Id) != true)
            {
                yield return ShotLayers.Expand(scene, [element.Id]);
                break;
            }
        }
        if (_canvas.BaseImage is not null && !scene.BaseCleared) yield return null;
    }

    /// <summary>
    /// Passes the point and both callbacks to AddAreaLayer with ShotCapture.Eventually and the flag
    /// set to false.
    /// </summary>
    void LiftArea(Vec2 at, Func<bool> wanted, Action<bool> done) => AddAreaLayer(at, ShotCapture.Eventually, false, wanted, done);
}
