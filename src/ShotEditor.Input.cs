using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    /// <summary>
    /// Runs on every session change; the selection work happens only when the change says the
    /// selection moved, while the point edit is kept in step every time.
    /// </summary>
    void OnSessionChanged(ShotChange change)
    {
        SyncPointEdit();
        if (change.SelectionChanged)
        {
            // An auto selection is remembered only while the session's selection still equals it
            // exactly; any other pick drops it, so later steps stop treating the selection as
            // automatic.
            if (_autoSelection is { } was && Session is not null
                && !Session.Selection.SetEquals(was))
                _autoSelection = null;

            if (Session is { Selection.IsEmpty: false } s)
            {
                // Bound text is added before expanding, so a shape's label stays active with its
                // shape; clearing the new layer keeps drawing from going onto a fresh layer while
                // something is picked.
                s.ActiveLayers = ShotLayers.Expand(s.Scene, WithBoundText(s.Selection));
                s.NewLayer = null;
            }

            // You've picked layers — discard the area.
            if (_area is not null && Session is { Selection.IsEmpty: false })
            {
                Session.ForgetArea(); ClearArea();
            }
        }

        // During a gesture the listeners hear only real selection changes, not every move; outside
        // a gesture they hear every session change.
        if (_gesture is null || change.SelectionChanged) SelectionChanged?.Invoke();
    }

    /// <summary>
    /// The session is committed before the gesture takes over, so the gesture's edits start from a
    /// clean point and can be cancelled on their own.
    /// </summary>
    void Begin(Gesture gesture, Vec2 at, Point screen)
    {
        gesture.Start = at; gesture.StartScreen = screen;
        Session?.Commit();
        StepArea();
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) AltKey.Mask();
        // The gesture is set before capturing the mouse, so moves that arrive under capture
        // already find it.
        _gesture = gesture;
        _canvas.CaptureMouse();
    }

    void EndGesture(bool cancel)
    {
        if (_gesture is not { } g) return;
        // The gesture is cleared first, so anything that runs while it ends sees no gesture in
        // flight and does not re-enter this method.
        _gesture = null; StopEdgePan();
        var end = _canvas.ToScene(Mouse.GetPosition(_canvas));
        // The flag tells the code reached from End that the gesture is closing; the finally clears
        // it even when End throws.
        _endingGesture = true;
        try { g.End(this, end, cancel); }
        finally { _endingGesture = false; }

        // A cancelled or aborted gesture rolls its edits back; otherwise they are committed as one
        // step.
        if (cancel || g.Abort) Session?.Cancel(); else Session?.Commit();
        RestoreLayerBeforeDraw(cancel || g.Abort);
        StepArea();

        // Finished runs only when not cancelled; an aborted gesture still gets it, after its edits
        // were rolled back.
        if (!cancel) g.Finished(this);
        _snapShown = null;
        // Capture is released only if still held, since it may already be gone.
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        _canvas.InvalidateDraft(); _canvas.InvalidateOverlay();
        UpdateCursor(); SelectionChanged?.Invoke();
        // Work queued for the end of the gesture runs last, after the cursor and the selection
        // listeners are up to date.
        RunAfterGesture();
    }

    /// <summary>Runs the work queued for the end of the gesture, once.</summary>
    void RunAfterGesture()
    {
        var queued = _afterGesture.ToList();
        _afterGesture.Clear();
        foreach (var work in queued) work();
    }

    /// <summary>
    /// A press starts what the tool does. The middle button, a held Space or the hand tool pans;
    /// before the tool, a frame grip drags the frame, and an open text, image crop or point edit
    /// takes the press, and Alt may move a copy.
    /// </summary>
    void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Session is not { } session || _gesture is not null) return;
        var screen = e.GetPosition(_canvas);
        var at = _canvas.ToScene(screen);
        _lastScreen = screen;
        _gestureButton = e.ChangedButton;
        ReadStylus(e);
        if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Left && (_spaceHeld || _tool == ShotTool.Hand))
        {
            e.Handled = true;
            Begin(new PanGesture(), at, screen);
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;
        e.Handled = true;
        _canvas.Focus();
        // A press first ends the typing; with a drawing tool that is all it does.
        if (IsTyping)
        {
            CommitText();
            if (StopsAfterCommit(e.ClickCount)) return;
        }
        if (e.ClickCount == 2) { DoubleClick(at); return; }
        if (FrameHandleAt(screen) is { } corner) { Begin(new FrameGesture(session.Scene.Frame, corner), at, screen); return; }
        if (_cropId is not null && PressCrop(at, screen)) return;
        if (_pointEditId is not null && PressPoints(at, screen)) return;
        // Ctrl+Alt over the area copies its picture, as the area's notice says, whatever the tool.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control | ModifierKeys.Alt) && AreaCopyHit(at)) { Begin(new MoveGesture { AreaCopy = true }, at, screen); return; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && PressAltCopy(at, screen)) return;
        if (_colorSampler is not null) { PressEyedropper(at, screen); return; }
        switch (_tool)
        {
            case ShotTool.Select: PressSelect(at, screen); break;
            case ShotTool.Marquee or ShotTool.Lasso: PressArea(at, screen); break;
            case ShotTool.Crop: PressCropTool(at, screen); break;
            case ShotTool.Rectangle or ShotTool.Diamond or ShotTool.Ellipse or ShotTool.Mosaic: BeginShape(at, screen); break;
            case ShotTool.Arrow or ShotTool.Line or ShotTool.Pen or ShotTool.StraightLine: PressLinear(at, screen); break;
            case ShotTool.Freedraw or ShotTool.Brush or ShotTool.Highlighter: BeginFreehand(at, screen); break;
            case ShotTool.Step: PlaceStep(at); break;
            case ShotTool.Text: PressText(at); break;
            case ShotTool.Eyedropper: PressEyedropper(at, screen); break;
            case ShotTool.Bucket: PressBucket(at); break;
            case ShotTool.Eraser: Begin(new EraseGesture(), at, screen); EraseAt(at); break;
        }
    }

    void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (Session is null) return;
        var screen = e.GetPosition(_canvas);
        var at = _canvas.ToScene(screen);

        if (_gesture is { } g)
        {
            // The buttons are already up — the release was missed, so end here.
            if (e.LeftButton == MouseButtonState.Released
                && e.MiddleButton == MouseButtonState.Released)
            { EndGesture(false); return; }

            // The stylus is read before the click test, so pressure is current even on moves that
            // stay a click.
            ReadStylus(e);
            // Once a gesture has moved it stays a drag, even if the pointer comes back near where
            // it started.
            if (!g.Moved)
            {
                // Under 3px it is still a click, not a drag.
                if ((screen - g.StartScreen).Length < 3) return;
            }
            // Moved is set before Move, so the gesture already sees itself as a drag when handling
            // this first move.
            g.Moved = true;
            g.Move(this, at, screen);
            _lastScreen = screen;
            _canvas.InvalidateOverlay();
            return;
        }

        // Without a gesture the last screen point still follows the pointer for hover and cursor
        // work.
        _lastScreen = screen;
        if (_linear is not null)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                _linearCursor = at; _snapShown = null;   // shift → freedom from snapping
            }
            else _linearCursor = SnapLinear(at);
            _canvas.InvalidateDraft(); _canvas.InvalidateOverlay();
        }

        // Marquee and lasso redraw the overlay while a press mode is held, so its hint follows the
        // pointer.
        if (_tool is ShotTool.Marquee or ShotTool.Lasso && PressMode() != default)
            _canvas.InvalidateOverlay();

        UpdateCursor(at, screen);
    }

    void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only the button that started the gesture ends it; releasing any other button is ignored.
        if (_gesture is null || e.ChangedButton != _gestureButton) return;
        e.Handled = true;
        EndGesture(false);
    }

    /// <summary>The scroll wheel zooms — it does not scroll, so a tall board still fits.</summary>
    void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Session is null) return;
        e.Handled = true;
        var keys = Keyboard.Modifiers;
        // 0.6 turns wheel deltas into pan distance: one notch of 120 moves 72 pixels.
        if (keys.HasFlag(ModifierKeys.Shift))   // shift → sideways
            _canvas.PanBy(new(e.Delta * 0.6, 0));
        else                                    // otherwise → zooms
            _canvas.ZoomAt(e.GetPosition(_canvas), _canvas.Zoom * Math.Pow(1.0015, e.Delta));
    }

    void UpdateCursor() => UpdateCursor(
        _canvas.ToScene(Mouse.GetPosition(_canvas)), Mouse.GetPosition(_canvas));

    /// <summary>
    /// The first match decides the pointer: a gesture's own cursor, then the size grip, then the
    /// hand, then the color sampler, then the crop handles, then the tool.
    /// </summary>
    void UpdateCursor(Vec2 at, Point screen)
    {
        if (_gesture is { } g) { _canvas.Cursor = g.Cursor; return; }

        // Before the tool: the size grip's size arrows and space's hand take the pointer from everyone, even the eraser.
        if (!_spaceHeld && FrameHandleAt(screen) is { } corner) { _canvas.Cursor = FrameCursor(corner); return; }
        if (_spaceHeld || _tool == ShotTool.Hand) { _canvas.Cursor = Cursors.Hand; return; }
        if (_colorSampler is not null) { _canvas.Cursor = ShotCursors.Eyedropper(_canvas); return; }
        // While a crop is being edited with the select tool, only its handles show a cross;
        // everywhere else is a plain arrow.
        if (_cropId is not null && CropTarget() is { } target && _tool == ShotTool.Select)
            _canvas.Cursor = CropHandleAt(target.Element, screen) is null ? Cursors.Arrow : Cursors.Cross;
        else if (_tool is ShotTool.Freedraw or ShotTool.Brush) _canvas.Cursor = BrushCursor;
        else if (KeepsDrawing) _canvas.Cursor = Cursors.Cross;
        else _canvas.Cursor = _tool switch
        {
            ShotTool.Select
                => SelectCursor(at, screen),
            ShotTool.Text => Cursors.IBeam,
            ShotTool.Marquee or ShotTool.Lasso
                => PressMode() == default && !AreaInverted && AreaHit(at) ? Cursors.SizeAll : Cursors.Cross,
            ShotTool.Bucket => ShotCursors.Bucket(_canvas),
            ShotTool.Eyedropper => ShotCursors.Eyedropper(_canvas),
            ShotTool.Crop => CropCursor(screen),
            _ => Cursors.Cross,
        };
    }

    /// <summary>
    /// New elements take the current stroke width and always start with no smoothing.
    /// </summary>
    ShotStyle NewStyle() =>
        Defaults with
        {
            StrokeWidth = NewStrokeWidth,
            Smoothing = 0,
        };

    /// <summary>
    /// The seed is never zero, since Next's lower bound is 1; every new element starts at version
    /// 1.
    /// </summary>
    ShotElement NewElement(ShotKind kind, Vec2 at) => new()
    {
        Kind = kind, X = at.X, Y = at.Y, Style = NewStyle(),
        Seed = Seeds.Next(1, int.MaxValue), Version = 1,
    };

    /// <summary>Once drawn, goes back to selecting with what was drawn picked — unless the
    /// tool is locked.</summary>
    void AfterDraw(string id)
    {
        // A locked tool stays put so the next shape can be drawn straight away.
        if (ToolLocked) return;
        Tool = ShotTool.Select;
        SelectAuto([id]);
    }

    void BeginShape(Vec2 at, Point screen) =>
        Begin(new ShapeGesture { Kind = _tool switch
        {
            ShotTool.Diamond => ShotKind.Diamond,
            ShotTool.Ellipse => ShotKind.Ellipse,
            ShotTool.Mosaic  => ShotKind.Mosaic,
            _                => ShotKind.Rectangle,
        } }, at, screen);

    /// <summary>Snaps a cursor to the placed points and their lines, holding to the targets it
    /// already found.</summary>
    Vec2 SnapLinear(Vec2 at)
    {
        // The placed points are copied, so the targets built later do not follow the live list as
        // it grows.
        var placed = _linear?.ToList() ?? [];
        return Snapped(ref _linearTargets,
            () => SnapTargets([], placed), at);
    }

    void PressLinear(Vec2 at, Point screen)
    {
        if (_linear is { } points)
        {
            // A press within 8 screen pixels of the last placed point finishes the line instead of
            // adding a point there.
            if ((_canvas.ToScreen(points[^1]) - screen).Length <= 8) { FinishLinear(); return; }
            points.Add(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? ShotGeometry.SnapAngle(points[^1], at) : SnapLinear(at));
            // Snap targets are dropped after each point, so the next leg builds them again with
            // the new point included.
            _linearTargets = null; _snapShown = null;
            _canvas.InvalidateDraft(); _canvas.InvalidateOverlay();
            return;
        }
        // With no line in progress, a press starts a drag gesture; the straight-line tool allows
        // only a drag, never point by point.
        Begin(new LinearGesture
        {
            Kind = _tool == ShotTool.Arrow ? ShotKind.Arrow : ShotKind.Line,
            DragOnly = _tool == ShotTool.StraightLine,
        }, at, screen);
    }

    void FinishLinear()
    {
        // The state is cleared before anything else, so the line ends even when it is too short to
        // keep or there is no session.
        if (_linear is not { } points) return;
        _linear = null; _linearTargets = null; _snapShown = null;
        _canvas.InvalidateDraft(); _canvas.InvalidateOverlay();
        // Fewer than two points makes no line, so a single click adds nothing.
        if (points.Count < 2 || Session is not { } s) return;

        var element = LinearPreview(points);
        string? id = null;
        s.Do(scene =>
        {
            var added = AddDrawn(scene, element);
            id = added.Ids[0];
            return added.Scene;
        });
        // id stays null if Do never ran the edit, and then the tool is left as it is.
        if (id is not null) AfterDraw(id);
    }

    /// <summary>The element the given points make; a line also takes its look from
    /// <see cref="LineLook"/>. Shared with the in-flight preview.</summary>
    ShotElement LinearPreview(IReadOnlyList<Vec2> points)
    {
        // The fixed line seed keeps the preview and the final line drawn the same way, however
        // often the preview is rebuilt.
        var plain = NewElement(_tool == ShotTool.Arrow ? ShotKind.Arrow : ShotKind.Line, points[0])
            with { Seed = _linearSeed };
        // The points are made relative to the first one, which is the element's own position: a
        // point at (110, 50) with the first at (100, 40) is stored as (10, 10).
        plain = ShotGeometry.Normalize(plain with
        {
            Points = [.. points.Select(p => p - points[0])],
        });
        return _tool == ShotTool.Arrow ? plain : LineLook(plain);
    }

    /// <summary>Gives a line the panel's heads, and a pen line the pen's edges.</summary>
    ShotElement LineLook(ShotElement e) => e with
    {
        Style = e.Style with
        {
            StartHead = LineStartHead,
            EndHead = LineEndHead,
            Edges = _tool == ShotTool.Pen ? PenEdges : e.Style.Edges,
        },
    };

    // The panel reads and changes what the next line draws with, while the tool is waiting and
    // when a line is picked — so picking the tool does not reset what is chosen.

    public ShotArrowhead LineStartHead { get; private set; } = ShotArrowhead.None;
    public ShotArrowhead LineEndHead { get; private set; } = ShotArrowhead.Triangle;

    /// <summary>How a line draws right now.</summary>
    public ShotStyle LineDefaults => Defaults with
    {
        StartHead = LineStartHead, EndHead = LineEndHead,
        Edges = _tool == ShotTool.Pen ? PenEdges : Defaults.Edges,
    };

    /// <summary>Changes an arrowhead for the lines drawn from now on and on a picked line,
    /// leaving the defaults as they were.</summary>
    public void ApplyLineHeads(ShotArrowhead? start = null, ShotArrowhead? end = null)
    {
        LineStartHead = start ?? LineStartHead;
        LineEndHead = end ?? LineEndHead;
        // The style is applied to what is picked, and the defaults are put back afterwards, so
        // only this panel's own head settings carry over to new lines.
        var save = Defaults;
        ApplyStyle(s => s with { StartHead = start ?? s.StartHead, EndHead = end ?? s.EndHead }, element: null);
        Defaults = save;
    }

    /// <summary>Changes a line's edges, and its arrow shape if <paramref name="arrow"/> is
    /// given. With the pen tool or a picked line the defaults stay as they were.</summary>
    public void ApplyLineEdges(ShotEdges edges, ShotArrowType? arrow = null)
    {
        // With the pen, new edges are kept as the pen's own.
        if (_tool == ShotTool.Pen) PenEdges = edges;

        var save = Defaults;
        // Open edges need a visible end, so a head set to None turns into a triangle when the
        // edges become open.
        ApplyStyle(s => s with
        {
            Edges = edges, ArrowType = arrow ?? s.ArrowType,
            StartHead = edges == ShotEdges.Open && s.StartHead == ShotArrowhead.None
                ? ShotArrowhead.Triangle : s.StartHead,
            EndHead = edges == ShotEdges.Open && s.EndHead == ShotArrowhead.None
                ? ShotArrowhead.Triangle : s.EndHead,
        }, element: null);
        // Only with no pen and nothing picked do the new edges become the defaults.
        if (_tool == ShotTool.Pen || Session?.Selection.IsEmpty == false) Defaults = save;
    }

    void PaintDraft(DrawingContext dc)
    {
        // The crop and lift drafts are painted first, so the line preview lies on top of them.
        PaintCropDraft(dc);
        PaintLiftDraft(dc);

        if (_linear is { } points && Session is not null)
        {
            // Shift holds the last leg to the angle step.
            var end = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? ShotGeometry.SnapAngle(points[^1], _linearCursor) : _linearCursor;
            var preview = LinearPreview([.. points, end]);
            ShotPainter.Draw(dc, preview, _canvas.Paint);
        }
    }

    /// <summary>Knobs on the points already placed.</summary>
    void PaintLinearPreview(DrawingContext dc)
    {
        if (_linear is not { } points) return;
        foreach (var p in points) Knob(dc, _canvas.ToScreen(p), true);
    }

    // MARK: Freehand / Highlighter

    void BeginFreehand(Vec2 at, Point screen) =>
        Begin(new FreehandGesture { Kind = _tool == ShotTool.Highlighter ? ShotKind.Highlighter : ShotKind.Freedraw,
            Tip = _tool == ShotTool.Brush ? "soft" : null,
            Pointer = _tool == ShotTool.Highlighter ? Cursors.Cross : BrushCursor }, at, screen);

    void PlaceStep(Vec2 at)
    {
        if (Session is not { } s) return;
        // The step's size is set in screen pixels and divided by the zoom, so it looks the same
        // size at any zoom: 32 at zoom 2 is 16 in the scene.
        var diameter = StepSizeScreen / _canvas.Zoom;
        var element = NewElement(ShotKind.Step,
            new Vec2(at.X - diameter / 2, at.Y - diameter / 2))
            with { Width = diameter, Height = diameter };
        string? id = null;
        s.Do(scene =>
        {
            var added = AddDrawn(scene, element);
            id = added.Ids[0];
            return added.Scene;
        });
        if (id is not null) SelectAuto([id]);
    }

    // MARK: Eraser

    void EraseAt(Vec2 at)
    {
        if (Session is not { } s) return;
        // Holding Alt brings back what this stroke dimmed instead of dimming more.
        var restore = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

        var changed = new List<ShotElement>();
        foreach (var e in s.Scene.Elements)
        {
            // Locked elements and text bound to a container are never erased here.
            if (e.Locked || e.ContainerId is not null) continue;
            // Text, images and steps are hit anywhere in their area; other elements only near
            // their lines, with half again the usual slack.
            if (!ShotGeometry.Hit(e, at, Slack * 1.5, e.Kind is ShotKind.Text or ShotKind.Image or ShotKind.Step)) continue;
            if (restore)
            {
                // Only elements dimmed in this stroke can come back, and they come back as
                // remembered before dimming.
                if (_erasing.Remove(e.Id, out var original)) changed.Add(original);
            }
            else if (!_erasing.ContainsKey(e.Id))
            {
                // Opacity is capped at 20, never raised, so an element already fainter stays as it
                // is.
                _erasing[e.Id] = e;                              // remembered, so each is dimmed once
                // Dimmed to show what will go.
                changed.Add(e with { Style = e.Style with { Opacity = Math.Min(e.Style.Opacity, 20) } });
            }
        }
        // The dimming is recorded with eventual capture rather than as a separate step each time.
        if (changed.Count > 0)
            s.Do(scene => ShotEdits.Replace(scene, changed.Select(e => e.Touched())), ShotCapture.Eventually);
    }

    /// <summary>The crop frame being made; <see langword="null"/> when there is none.</summary>
    public Box? CropDraft => _cropDraft;

    /// <summary>Asks the page to apply the cut.</summary>
    public event Action? CropApplyRequested;

    /// <summary>What a cut would take: the crop frame being made, else the picked area.</summary>
    public Box? CropSource => _cropDraft ?? _area;

    /// <summary>Whether there is a cut to apply on a picture — a frame that is not the whole
    /// picture, or a picked area that is not inverted.</summary>
    public bool CanApplyCrop =>
        Session?.Scene is { IsBoard: false } && _canvas.BaseImage is not null
        && (_cropDraft is { } d ? !CropDraftIsWhole : _area is { } a && !AreaInverted);

    /// <summary>Renders the framed or picked part; <see langword="null"/> when there is
    /// nothing to cut.</summary>
    public System.Windows.Media.Imaging.BitmapSource? RenderCrop() =>
        !CanApplyCrop ? null
        : _cropDraft is { } d ? RenderRegion(d, null, false)
        : RenderRegion(_area!.Value, _areaRings, false);

    /// <summary>Sets the crop frame being made and redraws it.</summary>
    public void SetCropDraft(Box? box)
    {
        _cropDraft = box;
        _canvas.InvalidateOverlay();
    }

    /// <summary>Forgets what to cut without ending a picture's crop.</summary>
    public void ClearCropSource()
    {
        if (_tool == ShotTool.Crop) Tool = ShotTool.Select;
        _cropDraft = null;
        ClearArea();
    }

    void RequestCrop()
    {
        if (CanApplyCrop) { CropApplyRequested?.Invoke(); return; }
        Notice?.Invoke(AreaInverted
            ? "반전한 영역은 자를 수 없습니다 · Ctrl+Shift+I 로 되돌린 뒤"
            : "자를 자리가 없습니다 · C 로 끌거나 M · Shift+L 로 고른 뒤");
    }

    /// <summary>
    /// Applies the cut if there is one; otherwise takes a picture's crop off; otherwise,
    /// on a picture, toggles cropping.
    /// </summary>
    void FinishCrop()
    {
        // A picked area is sent to the request even when it can't be cut, so the user gets a
        // notice saying why.
        if (CanApplyCrop || _area is not null) { RequestCrop(); return; }
        if (Session?.Scene is { Crop: not null })
        {
            ResetCrop();
            Notice?.Invoke("자르기를 풀었습니다 · 바탕 전체 · Ctrl+Z 로 되돌리기");
            return;
        }
        // Cropping is toggled only on a picture, never on a board.
        if (Session?.Scene is { IsBoard: false }) ToggleCrop();
    }

    /// <summary>Takes the picture's crop off.</summary>
    public void ResetCrop() => Session?.Do(s => s with { Crop = null });

    // MARK: Text

    public bool IsTyping => _typing is not null || _stepBox is not null;

    void PressText(Vec2 at)
    {
        // The caller must make sure there is a session; a null here throws.
        var s = Session!;
        var top = _canvas.HitTop(s.Scene, at, Slack, s.Selection);
        if (top is { Kind: ShotKind.Text })
        {
            StartEditText(top);
            return;
        }
        // Text put on a shape or an arrow goes in its middle — a click on one that
        // already has text edits that text instead of adding a second one.
        if (top is { Kind: ShotKind.Rectangle or ShotKind.Diamond or ShotKind.Ellipse or ShotKind.Arrow })
        {
            // A container keeps only one text: a click on one that already has text edits it.
            if (s.Scene.Elements.FirstOrDefault(e => e.ContainerId == top.Id) is { } inside)
                StartEditText(inside);
            else
                BeginNewText(at, top);
            return;
        }
        BeginNewText(at, null);
    }

    void BeginNewText(Vec2 at, ShotElement? container)
    {
        var size = FontSizeScreen / _canvas.Zoom;
        var style = NewStyle() with
        {
            // Text in a container sits centered in it.
            TextAlign = container is null ? Defaults.TextAlign : ShotTextAlign.Center,
        };
        var element = new ShotElement
        {
            Kind = ShotKind.Text, Style = style,
            FontSize = size,
            Seed = Seeds.Next(1, int.MaxValue), Version = 1,
            // The click marks the middle of the first line, not its top.
            X = at.X, Y = at.Y - size * 0.6,
            ContainerId = container?.Id,
        };
        if (container is not null)
        {
            var c = ShotGeometry.Bounds(container).Center;
            // A bound text starts at the container's centre and takes its rotation; its final
            // place is worked out again as the box is laid out.
            element = element with { X = c.X, Y = c.Y - size * 0.6, Angle = container.Angle };
        }
        OpenTextBox(element);
    }

    /// <summary>Whether committing text ends here: not with the select tool, nor on a
    /// double click.</summary>
    bool StopsAfterCommit(int clicks) => _tool != ShotTool.Select && clicks != 2;

    /// <summary>Edits an existing text in place.</summary>
    void StartEditText(ShotElement e, bool selectAll = false)
    {
        // The drawn text is hidden while the box stands over it, so it doesn't show twice.
        _canvas.SetHidden(e.Id);
        if (_tool == ShotTool.Select) Select([e.ContainerId ?? e.Id]);
        else SelectAuto([e.ContainerId ?? e.Id]);
        OpenTextBox(e, selectAll);
    }

    /// <summary>Puts a box with <paramref name="e"/>'s look where it is edited, and focuses it.</summary>
    void OpenTextBox(ShotElement e, bool selectAll = false)
    {
        // Any open box is committed first, so only one text is ever being edited.
        CommitText();
        _typingElement = e;

        var box = new TextBox
        {
            Style = new(typeof(TextBox)),
            Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
            AcceptsReturn = true, AcceptsTab = true,
            Text = e.Text,
            FontFamily = ShotPainter.Font(e.Style),
            FontWeight = FontWeights.SemiBold,
            Foreground = ShotPainter.Solid(e.Style.Stroke),
            CaretBrush = ShotPainter.Solid(e.Style.Stroke),
            TextAlignment = e.Style.TextAlign switch
            {
                ShotTextAlign.Center => TextAlignment.Center,
                ShotTextAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
            MinWidth = 4,
        };
        box.TextChanged += (_, _) => RepositionText();
        // Pasting strips whatever comes with a face, and keeps this line's color.
        DataObject.AddPastingHandler(box, OnTextBoxPasting);
        box.LostKeyboardFocus += (_, args) =>
        {
            // Focus going to the canvas does not commit, so clicks on the canvas during editing
            // leave the box open.
            if (ReferenceEquals(_typing, box) && args.NewFocus is not ShotCanvas) CommitText();
        };

        _typing = box;
        _textLayer.Children.Add(box);
        RepositionText();
        _canvas.InvalidateOverlay();
        // Focus is set once the box is loaded, because focusing before it is in the tree does
        // nothing.
        box.Loaded += (_, _) =>
        {
            box.Focus();
            Keyboard.Focus(box);
            if (selectAll) box.SelectAll();
            else box.CaretIndex = box.Text.Length;
        };
        // A double click right after opening picks all of the text; after that, double
        // clicks pick words as usual.
        var opening = true;
        box.PreviewMouseLeftButtonDown += (_, args) =>
        {
            if (opening && args.ClickCount == 2)
            { args.Handled = true; box.Focus(); box.SelectAll(); }
            opening = false;
        };
        box.PreviewKeyDown += (_, _) => opening = false;
    }

    /// <summary>The box goes where the text is, since scene → screen changes with the zoom too.
    /// A text in a container goes in its middle — where it is drawn and hit-tested from.</summary>
    void RepositionText()
    {
        if (_typing is not { } box || _typingElement is not { } e) return;
        var zoom = _canvas.Zoom;
        // At small zooms the font size stays at least 1.
        box.FontSize = Math.Max(1, e.FontSize * zoom);     // WPF doesn't take under one
        // A fixed line height, so the box's lines sit where the drawn text's do.
        TextBlock.SetLineHeight(box, e.FontSize * 1.25 * zoom);
        TextBlock.SetLineStackingStrategy(box, LineStackingStrategy.BlockLineHeight);
        var container = e.ContainerId is { } containerId ? Session?.Scene.Find(containerId) : null;
        // The wrap is the text's own, container or not — so what is drawn and what is measured agree.
        var wrap = WrapWidth(e with { Text = box.Text }, container);
        var sz = ShotPainter.Measure(box.Text, e.Style, e.FontSize, wrap);
        box.TextWrapping = wrap is null ? TextWrapping.NoWrap : TextWrapping.Wrap;
        var sceneX = e.X;
        var sceneY = e.Y;
        if (container is not null)
        {
            var c = ShotGeometry.Bounds(container).Center;
            sceneX = c.X - sz.Width / 2;
            sceneY = c.Y - sz.Height / 2;
        }
        else if (e.Style.TextAlign == ShotTextAlign.Center)
        {
            sceneX = e.X + e.Width / 2 - sz.Width / 2;
        }
        var p = _canvas.ToScreen(new(sceneX, sceneY));
        // With wrapping the box takes the wrap width; without, the measured width plus padding,
        // never under 12 pixels. The extra 2 to 4 pixels leave room for the caret.
        box.Width = wrap is { } w ? w * zoom + 4 : Math.Max(sz.Width * zoom + 8, 12);
        Canvas.SetLeft(box, p.X - 2);
        Canvas.SetTop(box, p.Y);
        // The angle is in radians and RotateTransform wants degrees; turning about the text's
        // middle matches how it is drawn.
        box.RenderTransform = e.Angle == 0 ? Transform.Identity
            : new RotateTransform(e.Angle * 180 / Math.PI, sz.Width * zoom / 2, sz.Height * zoom / 2);
    }
}
