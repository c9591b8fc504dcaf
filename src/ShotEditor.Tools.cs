/*
 * Carries an area selection into new filled or outlined shapes, or into hole masks for elements or
 * the base picture. It also drives the crop tool's box, grips and cursors, paints the picture
 * frame overlay, switches tools, and steps brush sizes. The area fields (_area, _areaRings,
 * _areaLayers) are read by AddAreaShapes inside one Session.Do edit and then cleared, after which
 * the tool goes back to Select with the new shapes selected. CropGripAt is the single hit test on
 * _cropDraft, and both PressCropTool and CropCursor use it. Attached resets the per-session state
 * and subscribes to Session.Changed, while Detaching commits pending work and unsubscribes through
 * Unwatch.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    /// <summary>
    /// With null layers the hole is added to the base mask, unless BaseCleared is set, in which
    /// case the scene comes back unchanged. Otherwise each unlocked element whose Id is in layers
    /// has its current mask rings unioned with the hole, mapped into mask space by ToMask, marked
    /// Touched, and passed to ShotEdits.Replace.
    /// </summary>
    private static ShotScene AddHole(ShotScene scene, HashSet<string>? layers, Vec2[][] hole)
    {
        if (layers is null)
            return scene.BaseCleared ? scene : scene with { BaseMask = Union(scene.BaseMask, hole) };
        return ShotEdits.Replace(scene, scene.Elements.Where(e => layers.Contains(e.Id) && !e.Locked)
            .Select(e => (e with { Mask = ToMask(e, Union(ShotGeometry.MaskRings(e, true), hole)) }).Touched()));
    }

    /// <summary>
    /// A null kept returns more itself. Otherwise both ring sets become WPF geometries and are
    /// unioned at AreaTolerance, with absolute tolerance, then turned back into rings by RingsOf.
    /// </summary>
    private static Vec2[][] Union(Vec2[][]? kept, Vec2[][] more)
    {
        Geometry Shape(Vec2[][] rings) => Polygons(rings.Select(ring => ring.Select(p => new Point(p.X, p.Y))));
        if (kept is null)
            return more;
        return RingsOf(Geometry.Combine(Shape(kept), Shape(more), GeometryCombineMode.Union, null, AreaTolerance, ToleranceType.Absolute));
    }

    /// <summary>
    /// Maps canvas-space rings into the element's mask space. Each point is turned by -Angle about
    /// the bounds center to undo rotation, then scaled so the MaskBox spans 0 to 1. Example: box
    /// X=10, Width=20 and an unrotated X of 20 gives 0.5.
    /// </summary>
    private static Vec2[][] ToMask(ShotElement e, Vec2[][] rings)
    {
        Vec2 center = ShotGeometry.Bounds(e).Center;
        Box box = ShotGeometry.MaskBox(e);
        return rings.Select(ring => ring.Select(p =>
        {
            Vec2 turned = p.Rotate(center, -e.Angle);
            return new Vec2((turned.X - box.X) / box.Width, (turned.Y - box.Y) / box.Height);
        }).ToArray()).ToArray();
    }

    /// <summary>
    /// Starts from Defaults but forces a flat, sharp, solid, fully opaque style with no arrowheads,
    /// centered stroke and AreaStrokeWidth, so area shapes never take roughness or heads from the
    /// drawing defaults.
    /// </summary>
    private ShotStyle AreaStyle() => Defaults with
    {
        Roughness = 0,
        Edges = ShotEdges.Sharp,
        StrokeStyle = ShotStrokeStyle.Solid,
        StartHead = ShotArrowhead.None,
        EndHead = ShotArrowhead.None,
        FillStyle = ShotFillStyle.Solid,
        Opacity = 100,
        StrokeAlign = ShotStrokeAlign.Center,
        StrokeWidth = AreaStrokeWidth,
    };

    public void FillArea()
    {
        // Does nothing without an area box.
        if (_area is not { } box)
            return;
        // AddAreaShapes draws every ring as its own shape, so filling that way would also cover
        // the hole rings. Inverted areas and areas with holes therefore go through Fill instead.
        if (AreaInverted || HasHoles(_areaRings))
        {
            Fill(ForegroundColor);
            return;
        }
        AddAreaShapes(AreaStyle() with { Fill = ForegroundColor, Stroke = ShotColor.Transparent }, "채우기 · 인스펙터에서 색 · 불투명도를 고칩니다 · Ctrl+Z 되돌리기");
    }

    public void StrokeArea()
    {
        // Unlike FillArea there is no inversion or hole check here: every ring is simply outlined.
        if (_area is not { } box)
            return;
        AddAreaShapes(AreaStyle() with { Stroke = ForegroundColor, Fill = ShotColor.Transparent }, "외곽선 그리기 · 인스펙터에서 굵기 · 색 · 위치 · 불투명도를 고칩니다 · Ctrl+Z 되돌리기");
    }

    /// <summary>
    /// True when there are at least two rings and some ring's first vertex lies inside another
    /// ring. Only that first vertex is tested, and the reference comparison keeps a ring from being
    /// tested against itself.
    /// </summary>
    private static bool HasHoles(Vec2[][]? rings)
        => rings is { Length: > 1 } && rings.Any(ring => rings.Any(other => ring != other && InRings([other], ring[0])));

    private void AddAreaShapes(ShotStyle style, string notice)
    {
        if (Session is not { } s || _area is not { } box)
            return;
        // Any text being edited is committed before the new shapes are added.
        CommitText();
        // Copied to locals because the edit lambda reads them and the fields are cleared right
        // after s.Do.
        HashSet<string>? layers = _areaLayers;
        Vec2[][]? rings = _areaRings;
        // Without rings, the area box becomes one rectangle. With rings, each ring becomes one
        // closed Line from RingLine.
        List<ShotElement> shapes = rings is null ? [new()
        {
            Kind = ShotKind.Rectangle,
            X = box.X, Y = box.Y,
            Width = box.Width, Height = box.Height,
            Style = style,
        }] : rings.Select(ring => RingLine(ring, style)).ToList();
        // Filled inside the edit so that Select below picks up the added shapes.
        IReadOnlyList<string> ids = [];
        s.Do(scene =>
        {
            (ShotScene next, IReadOnlyList<string> added) = ShotEdits.Add(scene, shapes);
            ids = added;
            next = ShotEdits.Group(next, added);
            // The anchor is the last top-level element in the area's layer set. Without one, the
            // group is placed under its own key, added[0].
            ShotElement? anchor = layers is null ? null : scene.Elements.LastOrDefault(e => e.ContainerId is null && layers.Contains(e.Id));
            if (anchor is null)
                return ShotLayers.Place(next, added, added[0], null);
            string key = ShotLayers.KeyOf(scene, anchor);
            // Collects the top-level members of the anchor's layer. The shapes join that key only
            // if no member is locked and not every member is hidden. Otherwise Place runs first
            // with the layer key last and then with added[0] as their own key.
            List<ShotElement> layer = [.. scene.Elements.Where(e => e.ContainerId is null && ShotLayers.KeyOf(scene, e) == key)];
            return !layer.Any(e => e.Locked) && !layer.All(e => e.Hidden)
                ? ShotLayers.Place(next, added, key, null)
                : ShotLayers.Place(ShotLayers.Place(next, added, null, key), added, added[0], null);
        }, ShotCapture.Immediately);
        // RememberArea runs while _area and _areaRings still hold the used area. Then the session
        // and the local fields are cleared, and the tool returns to Select.
        RememberArea();
        s.ForgetArea();
        _area = null;
        _areaRings = null;
        _areaLayers = null;
        AreaInverted = false;
        Tool = ShotTool.Select;
        Select(ids);
        _canvas.InvalidateOverlay();
        Notice?.Invoke(notice);
    }

    private static ShotElement RingLine(Vec2[] ring, ShotStyle style)
    {
        // The null-forgiving Value relies on the ring having points. Example: ring
        // (10,10),(30,10),(30,20) becomes X=10, Y=10, points (0,0),(20,0),(20,10),(0,0), size
        // 20×10.
        Box bounds = BoundsOf(ring)!.Value;
        return new ShotElement
        {
            Kind = ShotKind.Line,
            X = ring[0].X, Y = ring[0].Y,
            Width = bounds.Width, Height = bounds.Height,
            Style = style,
            Points = [.. ring.Select(p => p - ring[0]), new Vec2(0, 0)],
        };
    }

    /// <summary>
    /// True when the draft covers the whole base picture, even if it reaches beyond it.
    /// </summary>
    private bool CropDraftIsWhole => _cropDraft is { } draft && Session is { } s
        && draft.X <= 0 && draft.Y <= 0 && draft.Right >= s.Scene.BaseWidth && draft.Bottom >= s.Scene.BaseHeight;

    private void ShowWholeCropBox()
    {
        // Applies only to a non-board scene with no draft or area yet; the draft is then set to
        // the full base size.
        if (Session is not { Scene.IsBoard: false } s || _cropDraft is not null || _area is not null)
            return;
        _cropDraft = new Box(0, 0, s.Scene.BaseWidth, s.Scene.BaseHeight);
        _canvas.InvalidateOverlay();
    }

    private CropGrip? CropGripAt(Point screen)
    {
        // No draft means no grip.
        if (_cropDraft is not { } draft)
            return null;
        Point topLeft = _canvas.ToScreen(draft.TopLeft);
        Point bottomRight = _canvas.ToScreen(draft.BottomRight);
        // Each edge flag needs the point within CropGrab of that edge and inside the box's span,
        // widened by CropGrab, on the other axis. On ties left and top win, because they use <=
        // where right and bottom use <. Example: edges at 100 and 300 with X=102 give toLeft=2 and
        // toRight=198, so Left holds when 2 ≤ CropGrab.
        bool withinX = screen.X >= topLeft.X - CropGrab && screen.X <= bottomRight.X + CropGrab;
        bool withinY = screen.Y >= topLeft.Y - CropGrab && screen.Y <= bottomRight.Y + CropGrab;
        double toLeft = Math.Abs(screen.X - topLeft.X), toRight = Math.Abs(screen.X - bottomRight.X);
        double toTop = Math.Abs(screen.Y - topLeft.Y), toBottom = Math.Abs(screen.Y - bottomRight.Y);
        CropGrip grip = new(
            withinY && toLeft <= CropGrab && toLeft <= toRight,
            withinX && toTop <= CropGrab && toTop <= toBottom,
            withinY && toRight <= CropGrab && toRight < toLeft,
            withinX && toBottom <= CropGrab && toBottom < toTop);
        // An edge or corner grip is returned as is.
        if (!grip.Inside)
            return grip;
        bool strictlyInside = screen.X > topLeft.X && screen.X < bottomRight.X && screen.Y > topLeft.Y && screen.Y < bottomRight.Y;
        // With no edge hit, the point counts as a move grip only when strictly inside a draft that
        // is not the whole picture. Otherwise null lets PressCropTool start a new crop.
        return CropDraftIsWhole || !strictlyInside ? null : grip;
    }

    private void PressCropTool(Vec2 at, Point screen)
    {
        // A grip resizes or moves the existing draft from its current box; anything else starts a
        // fresh crop.
        if (CropGripAt(screen) is { } grip && _cropDraft is { } draft)
        {
            Begin(new CropBoxGesture { From = draft, Grip = grip }, at, screen);
            return;
        }
        Begin(new CropGesture(), at, screen);
    }

    private Cursor CropCursor(Point screen)
    {
        // Cross marks a new crop, SizeAll a move, and matching corner pairs the diagonal cursors.
        // A single top or bottom edge gives SizeNS and a single left or right edge gives SizeWE.
        if (CropGripAt(screen) is not { } grip)
            return Cursors.Cross;
        if (grip.Inside)
            return Cursors.SizeAll;
        if (grip.Left && grip.Top || grip.Right && grip.Bottom)
            return Cursors.SizeNWSE;
        if (grip.Right && grip.Top || grip.Left && grip.Bottom)
            return Cursors.SizeNESW;
        return !grip.Left && !grip.Right ? Cursors.SizeNS : Cursors.SizeWE;
    }

    /// <summary>A picture's frame shows its grips, except while a crop is being made.</summary>
    private bool ShowsFrame(ShotScene scene) => !scene.IsBoard && _tool != ShotTool.Crop && _cropId is null;

    /// <summary>Where a frame grip sits: just outside its corner of the frame, on screen.</summary>
    private Point FrameGripAt(Box frame, FrameCorner corner)
    {
        // A negative Sx or Sy picks the left or top edge. The grip is then pushed outward by
        // FrameGripGap in screen pixels, so the gap stays the same at any zoom.
        Point at = _canvas.ToScreen(new Vec2(corner.Sx < 0 ? frame.X : frame.Right, corner.Sy < 0 ? frame.Y : frame.Bottom));
        return new Point(at.X + corner.Sx * FrameGripGap, at.Y + corner.Sy * FrameGripGap);
    }

    private FrameCorner? FrameHandleAt(Point screen)
    {
        // No frame is shown, so there is nothing to hit.
        if (Session is not { } s || !ShowsFrame(s.Scene))
            return null;
        // The first corner within FrameGripReach wins, so the order of FrameCorners settles
        // overlaps.
        foreach (FrameCorner corner in FrameCorners)
            if ((FrameGripAt(s.Scene.Frame, corner) - screen).Length <= FrameGripReach)
                return corner;
        return null;
    }

    /// <summary>
    /// Equal signs mean top-left or bottom-right, which lie on the NW–SE diagonal.
    /// </summary>
    private static Cursor FrameCursor(FrameCorner corner) => corner.Sx == corner.Sy ? Cursors.SizeNWSE : Cursors.SizeNESW;

    /// <summary>
    /// Shades what lies outside a picture's frame, which the saved picture leaves out, and puts a
    /// grip on each corner.
    /// </summary>
    private void PaintFrame(DrawingContext dc, ShotScene scene)
    {
        if (!ShowsFrame(scene))
            return;
        Box frame = scene.Frame;
        Rect inner = new(_canvas.ToScreen(frame.TopLeft), _canvas.ToScreen(frame.BottomRight));
        // EvenOdd over the full canvas rectangle and the frame rectangle fills only the part
        // outside the frame.
        GeometryGroup shade = new() { FillRule = FillRule.EvenOdd };
        shade.Children.Add(new RectangleGeometry(new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight)));
        shade.Children.Add(new RectangleGeometry(inner));
        dc.DrawGeometry(FrameShade, null, shade);
        dc.DrawRectangle(null, FrameEdgePen, inner);
        // Every corner is drawn with the back pen before any is drawn with the front pen, so a
        // back stroke never covers a finished grip. Each grip is an L whose arms point back toward
        // the frame.
        foreach (Pen pen in new[] { FrameGripBackPen, FrameGripPen })
            foreach (FrameCorner corner in FrameCorners)
            {
                Point at = FrameGripAt(frame, corner);
                dc.DrawLine(pen, at, new Point(at.X - corner.Sx * FrameGripArm, at.Y));
                dc.DrawLine(pen, at, new Point(at.X, at.Y - corner.Sy * FrameGripArm));
            }
    }

    /// <summary>
    /// Maps a canvas point to image-file pixels: undo the rotation, then scale from bounds to crop.
    /// Example: bounds X=0, Width=200 and crop X=50, Width=100 give scaleX 2, so local X 100
    /// becomes 50+50=100. The 1e-9 floor avoids dividing by a zero crop size.
    /// </summary>
    private static Vec2 SourcePoint(ShotElement e, ShotImageFile file, Vec2 at)
    {
        Box bounds = ShotGeometry.Bounds(e);
        Box crop = ShotGeometry.ImageCrop(e, file);
        Vec2 local = at.Rotate(bounds.Center, -e.Angle);
        double scaleX = bounds.Width / Math.Max(1e-9, crop.Width);
        double scaleY = bounds.Height / Math.Max(1e-9, crop.Height);
        return new Vec2(crop.X + (local.X - bounds.X) / scaleX, crop.Y + (local.Y - bounds.Y) / scaleY);
    }

    private void PaintCropFrame(DrawingContext dc, Rect r, double width, double height)
    {
        dc.DrawRectangle(null, CropBorderPen, r);
        // Two lines each way draw a thirds grid.
        for (int i = 1; i < 3; i++)
        {
            double x = r.Left + r.Width * i / 3;
            double y = r.Top + r.Height * i / 3;
            dc.DrawLine(CropGridPen, new Point(x, r.Top), new Point(x, r.Bottom));
            dc.DrawLine(CropGridPen, new Point(r.Left, y), new Point(r.Right, y));
        }
        // Corner arms are at most 16 px and mid-edge ticks at most 10 px, shrinking on small
        // boxes. Example: a 30×24 box gives corner 8 and tick 6.
        double corner = Math.Min(16, Math.Min(r.Width, r.Height) / 3);
        double tick = Math.Min(10, Math.Min(r.Width, r.Height) / 4);
        (double X, double Y, int Dx, int Dy)[] corners = [(r.Left, r.Top, 1, 1), (r.Right, r.Top, -1, 1), (r.Right, r.Bottom, -1, -1), (r.Left, r.Bottom, 1, -1)];
        foreach ((double cx, double cy, int dx, int dy) in corners)
        {
            dc.DrawLine(CropGripPen, new Point(cx, cy), new Point(cx + corner * dx, cy));
            dc.DrawLine(CropGripPen, new Point(cx, cy), new Point(cx, cy + corner * dy));
        }
        double midX = (r.Left + r.Right) / 2;
        double midY = (r.Top + r.Bottom) / 2;
        dc.DrawLine(CropGripPen, new Point(midX - tick, r.Top), new Point(midX + tick, r.Top));
        dc.DrawLine(CropGripPen, new Point(midX - tick, r.Bottom), new Point(midX + tick, r.Bottom));
        dc.DrawLine(CropGripPen, new Point(r.Left, midY - tick), new Point(r.Left, midY + tick));
        dc.DrawLine(CropGripPen, new Point(r.Right, midY - tick), new Point(r.Right, midY + tick));
        // The label is right-aligned to the box, or to the canvas edge when the box runs past it,
        // and sits 12 px above the top. It is kept at least 4 px inside the canvas.
        SizeLabel(dc, width, height, text => new Point(
            Math.Max(4, Math.Min(r.Right, _canvas.ActualWidth - 4) - text.Width - 10),
            Math.Max(4, r.Top - text.Height - 12)));
    }

    private void SizeLabel(DrawingContext dc, double width, double height, Func<FormattedText, Point> place)
    {
        // Sizes are rounded to whole pixels and formatted with the invariant culture. The canvas
        // DPI keeps the text sharp.
        FormattedText text = new($"W : {width:0} px\nH : {height:0} px", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.White, VisualTreeHelper.GetDpi(_canvas).PixelsPerDip);
        Point at = place(text);
        // The background is the text size plus 10×8 padding, and the text is inset by 5,4 to
        // center it.
        dc.DrawRoundedRectangle(CropLabelBack, null, new Rect(at.X, at.Y, text.Width + 10, text.Height + 8), 3, 3);
        dc.DrawText(text, new Point(at.X + 5, at.Y + 4));
    }

    /// <summary>
    /// Four on and four off, in units of the pen's thickness as WPF dash styles use.
    /// </summary>
    private readonly DashStyle _antsDash = new([4, 4], 0);

    private ShotTool _tool = ShotTool.Select;

    private ShotStyle _defaults = new()
    {
        Roughness = 0,
        StrokeStyle = ShotStrokeStyle.Solid,
        ArrowType = ShotArrowType.Sharp,
        StartHead = ShotArrowhead.None,
        EndHead = ShotArrowhead.Triangle,
    };

    public double FontSizeScreen { get; set; } = 28;

    /// <summary>
    /// Starts at the Thin width, 2.
    /// </summary>
    private double _pencilSize = ScreenWidth(ShotStrokeLevel.Thin);

    private double _highlighterSize = 18;

    public ShotTool PencilTool { get; set; } = ShotTool.Freedraw;

    public ShotEdges PenEdges { get; private set; } = ShotEdges.Round;

    public double StepSizeScreen { get; set; } = 30;

    private readonly Dictionary<string, ShotElement> _erasing = [];

    private ShotColor _solidForeground = White;

    public ShotColor BackgroundColor { get; set; } = Black;

    private readonly List<Action> _afterGesture = [];

    /// <summary>
    /// Modifier keys are read through a replaceable delegate that defaults to the live keyboard
    /// state.
    /// </summary>
    private Func<ModifierKeys> _modifiers = () => Keyboard.Modifiers;

    /// <summary>
    /// Indices of the selected points, kept sorted.
    /// </summary>
    private ImmutableSortedSet<int> _pointSelection = [];

    public ShotEditor(ShotCanvas canvas, Canvas textLayer)
    {
        _canvas = canvas;
        _textLayer = textLayer;
        canvas.OverlayPainter = PaintOverlay;
        canvas.DraftPainter = PaintDraft;
        // The text and step boxes are screen-placed controls, so they move with the view. The
        // brush cursor circle is scaled by Zoom, so it is rebuilt for the brush tools.
        canvas.ViewChanged += () =>
        {
            RepositionText();
            RepositionStepBox();
            if (_tool is ShotTool.Freedraw or ShotTool.Brush)
                UpdateCursor();
        };
        canvas.MouseDown += OnMouseDown;
        canvas.MouseMove += OnMouseMove;
        canvas.MouseUp += OnMouseUp;
        canvas.MouseWheel += OnMouseWheel;
        canvas.DragEnter += OnDragOver;
        canvas.DragOver += OnDragOver;
        canvas.Drop += OnDrop;
        // Ends an open gesture when capture is lost, passing true when the left or middle button
        // is still down.
        canvas.LostMouseCapture += (_, _) =>
        {
            if (_gesture is null)
                return;
            bool released = Mouse.LeftButton == MouseButtonState.Released && Mouse.MiddleButton == MouseButtonState.Released;
            EndGesture(!released);
        };
        // Losing focus commits the session only when no gesture is in progress.
        canvas.LostKeyboardFocus += (_, _) =>
        {
            if (_gesture is null)
            {
                Session?.Commit();
                StepArea();
            }
        };
    }

    public ShotSession? Session => _canvas.Session;

    public ShotTool Tool
    {
        get => _tool;
        set
        {
            // Setting the same tool skips the commits below.
            if (_tool == value)
                return;

            CommitText();
            FinishLinear();
            EndImageCrop();
            EndPointEdit();

            if (_cropDraft != null)
            {
                _cropDraft = null;
                _canvas.InvalidateOverlay();
            }

            _tool = value;
            // Group editing survives only the Select and Text tools.
            if (value != ShotTool.Select && value != ShotTool.Text)
                _editingGroup = null;

            UpdateCursor();
            ToolChanged?.Invoke();
            if (value == ShotTool.Crop)
                ShowWholeCropBox();
            // On a board with exactly one image selected, Crop instead opens image cropping. The
            // nested set leaves _tool at Select, while a locked image keeps the Crop tool and only
            // shows a notice.
            if (value == ShotTool.Crop && (Session?.Scene.IsBoard ?? false)
                && SelectedElements is [{ IsImage: true } it])
            {
                if (it.Locked)
                {
                    Notice?.Invoke("잠긴 이미지는 자를 수 없습니다 · Ctrl+Shift+L 로 푼 뒤");
                    return;
                }

                Tool = ShotTool.Select;
                BeginImageCrop();
            }
        }
    }

    /// <summary>도구를 골랐다 — 채 고치던 글자를 두고 새 도구로 옮긴다.</summary>
    public void PickTool(ShotTool tool)
    {
        CommitText();
        FinishLinear();
        // Auto-selection is kept for Crop, since the Tool setter then reads SelectedElements to
        // find an image.
        if (tool != ShotTool.Crop)
            ReleaseAutoSelection();
        // 긋는 도구를 고르면 예전 선택은 내려놓는다.
        if (DrawsNew(tool) && Session is { Selection.IsEmpty: false } s)
        {
            s.Select([]);
            _autoSelection = null;
        }
        Tool = tool;
    }

    /// <summary>
    /// Select, Crop and any tool not listed return false.
    /// </summary>
    public static bool DrawsNew(ShotTool tool)
        => tool is ShotTool.Rectangle or ShotTool.Diamond or ShotTool.Ellipse or ShotTool.Arrow or ShotTool.Line
            or ShotTool.Freedraw or ShotTool.Text or ShotTool.Eraser or ShotTool.Mosaic or ShotTool.Highlighter
            or ShotTool.Step or ShotTool.Pen or ShotTool.StraightLine or ShotTool.Brush;

    public void ToggleCrop()
    {
        // Enters crop when neither the crop tool nor an image crop is active; otherwise both are
        // left and Select is picked.
        if (_tool != ShotTool.Crop && !IsCroppingImage)
        {
            PickTool(ShotTool.Crop);
            return;
        }
        EndImageCrop();
        PickTool(ShotTool.Select);
    }

    /// <summary>Whether a picture element is open for cropping.</summary>
    public bool IsCroppingImage => CropTarget() is not null;

    /// <summary>Opens the one picture selected for cropping; false when there is none, or it is locked.</summary>
    private bool BeginImageCrop()
    {
        // Needs exactly one selected image whose file the scene holds.
        if (Session is not { } s || SelectedElements is not [{ IsImage: true } image] || s.Scene.FileOf(image) is null)
            return false;
        if (image.Locked)
        {
            Notice?.Invoke("잠긴 이미지는 자를 수 없습니다 · Ctrl+Shift+L 로 푼 뒤");
            return false;
        }
        CommitText();
        EndPointEdit();
        _cropId = image.Id;
        Notice?.Invoke("이미지 자르기 · 손잡이를 끌거나 그림 안을 끌어 새로 자르기 · Enter · Esc 로 마치기");
        _canvas.InvalidateDraft();
        _canvas.InvalidateOverlay();
        UpdateCursor();
        return true;
    }

    private void EndImageCrop()
    {
        // Does nothing when no image is being cropped.
        if (_cropId is null)
            return;
        _cropId = null;
        _canvas.InvalidateDraft();
        _canvas.InvalidateOverlay();
        UpdateCursor();
    }

    public bool ToolLocked { get; set; }

    public ShotStyle Defaults
    {
        get => _defaults;
        set
        {
            _defaults = value;
            // The last non-transparent stroke is kept as the solid foreground.
            if (!value.Stroke.IsTransparent)
                _solidForeground = value.Stroke;
        }
    }

    public ShotStrokeLevel StrokeLevel { get; set; }

    public event Action? ToolChanged;

    public event Action? SelectionChanged;

    public event Action<string>? Notice;

    public double StrokeScreen
    {
        // An explicit width overrides the level, and set values are clamped to StrokeMin through
        // StrokeMax.
        get => _strokeScreen ?? ScreenWidth(StrokeLevel);
        set => _strokeScreen = Math.Clamp(value, StrokeMin, StrokeMax);
    }

    public double PencilSize
    {
        get => _pencilSize;
        set => _pencilSize = Math.Clamp(value, 1, 200);
    }

    public double HighlighterSize
    {
        get => _highlighterSize;
        set => _highlighterSize = Math.Clamp(value, 1, 200);
    }

    public int Smoothing
    {
        get => _smoothing;
        set => _smoothing = Math.Clamp(value, 0, 100);
    }

    public event Action? BrushSizeChanged;

    /// <summary>
    /// The step grows with size: 1 below 10, 5 below 50, 10 below 100, 25 below 200, 50 below 300,
    /// then 100. Going down uses &lt;=, so a boundary takes the smaller step. Sizes snap to the
    /// step grid: up from 12 with step 5 gives 15, and down from 10 with step 1 gives 9. The 1e-9
    /// absorbs float error, and the result is clamped to 1 through 200.
    /// </summary>
    public static double NextBrushSize(double now, int direction)
    {
        static double Step(double v, bool down)
            => (down ? v <= 10 : v < 10) ? 1
                : (down ? v <= 50 : v < 50) ? 5
                : (down ? v <= 100 : v < 100) ? 10
                : (down ? v <= 200 : v < 200) ? 25
                : (down ? v <= 300 : v < 300) ? 50
                : 100;
        double step = Step(now, direction < 0);
        double next = direction > 0
            ? (Math.Floor(now / step + 1e-9) + 1) * step
            : (Math.Ceiling(now / step - 1e-9) - 1) * step;
        return Math.Clamp(next, 1, 200);
    }

    private bool ResizeBrush(int direction)
    {
        // Returns false for other tools. Brush shares PencilSize with Freedraw.
        if (_tool is not (ShotTool.Freedraw or ShotTool.Highlighter or ShotTool.Brush))
            return false;
        bool highlighter = _tool == ShotTool.Highlighter;
        double size = NextBrushSize(highlighter ? HighlighterSize : PencilSize, direction);
        if (highlighter)
            HighlighterSize = size;
        else
            PencilSize = size;
        Notice?.Invoke($"{(highlighter ? "형광펜" : _tool == ShotTool.Brush ? "브러시" : "연필")} 굵기 {size:0}px · [ 가늘게 · ] 굵게");
        BrushSizeChanged?.Invoke();
        UpdateCursor();
        return true;
    }

    /// <summary>
    /// A circle of the pencil size in screen pixels, flagged differently for Brush.
    /// </summary>
    private Cursor BrushCursor => ShotCursors.Circle(_canvas, PencilSize * _canvas.Zoom, _tool != ShotTool.Brush);

    /// <summary>
    /// Any other level, including the default, gives 4.
    /// </summary>
    public static double ScreenWidth(ShotStrokeLevel level) => level switch
    {
        ShotStrokeLevel.Thin => 2,
        ShotStrokeLevel.Bold => 7,
        ShotStrokeLevel.Heavy => 16,
        _ => 4,
    };

    private void ReadStylus(MouseEventArgs e)
    {
        _stylusPressure = null;
        // Pressure is read only from a non-inverted stylus; otherwise it stays null.
        if (e.StylusDevice is not { Inverted: false } stylus)
            return;
        StylusPointCollection points = stylus.GetStylusPoints(_canvas);
        if (points.Count == 0 || !points.Description.HasProperty(StylusPointProperties.NormalPressure))
            return;
        // The latest point's pressure, clamped to 0 through 1.
        _stylusPressure = Math.Clamp(points[points.Count - 1].PressureFactor, 0f, 1f);
    }

    /// <summary>
    /// Turns a screen width into canvas units: 4 at zoom 2 gives 2.
    /// </summary>
    private double NewStrokeWidth => StrokeScreen / _canvas.Zoom;

    /// <summary>
    /// Seven screen pixels expressed in canvas units.
    /// </summary>
    private double Slack => 7 / _canvas.Zoom;

    /// <summary>
    /// Clears every per-session field, then watches the current session and loads its area.
    /// </summary>
    public void Attached()
    {
        _gesture = null;
        _afterGesture.Clear();
        _editingGroup = null;
        _autoSelection = null;
        _areaLayers = null;
        _lifted = null;
        _linear = null;
        _cropId = null;
        _pointEditId = null;
        _snapShown = null;
        _area = null;
        _areaRings = null;
        _lastArea = null;
        _lastFill = null;
        _cropDraft = null;
        AreaInverted = false;
        // Unsubscribing first keeps a session from being watched twice.
        Unwatch();
        _watched = Session;
        if (_watched is not null)
            _watched.Changed += OnSessionChanged;
        LoadArea(Session?.Area);
        UpdateCursor();
    }

    /// <summary>
    /// Finishes text, line, image crop and point edits, ends any gesture, and commits before
    /// clearing state and unwatching.
    /// </summary>
    public void Detaching()
    {
        CommitText();
        FinishLinear();
        EndImageCrop();
        EndPointEdit();
        if (_gesture is not null)
            EndGesture(true);
        Session?.Commit();
        StepArea();
        _marquee = null;
        _area = null;
        _areaRings = null;
        _lastArea = null;
        _lastFill = null;
        _areaLayers = null;
        _lifted = null;
        _autoSelection = null;
        _cropDraft = null;
        MarchAnts(false);
        _spaceHeld = false;
        _snapShown = null;
        Unwatch();
    }

    /// <summary>
    /// Removes the Changed handler and forgets the watched session; safe to call when none is
    /// watched.
    /// </summary>
    private void Unwatch()
    {
        if (_watched is not null)
            _watched.Changed -= OnSessionChanged;
        _watched = null;
    }
}
