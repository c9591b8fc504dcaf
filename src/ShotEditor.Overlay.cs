using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    /// <summary>Where the rotation handle is shown, just outside the box's top edge.</summary>
    private Point RotatePoint(Box box, double angle)
    {
        // The top edge midpoint is turned by the object's angle. The handle then sits 18 screen
        // pixels further out along the turned "up" direction.
        var top = Screen(new Vec2(box.Center.X, box.Y), box, angle);
        var up = new Vector(Math.Sin(angle), -Math.Cos(angle));
        return top + up * RotateGap;
    }

    private void BeginHandle(HandleHit handle, Vec2 at, Point screen)
    {
        // Bound labels are left out; they move with their container. An endpoint drag works on the
        // first remaining element only.
        var topLevel = SelectedElements.Where(e => e.ContainerId is null).ToList();
        if (topLevel.Count == 0) { return; }
        Gesture gesture = handle.Kind switch
        {
            HandleKind.Rotate => new RotateGesture { From = topLevel },
            HandleKind.Endpoint => new EndpointGesture { From = topLevel[0], Index = handle.Point },
            _ => new ResizeGesture { From = topLevel, Handle = handle.Handle },
        };
        Begin(gesture, at, screen);
    }

    private void DoubleClick(Vec2 at)
    {
        var session = Session;
        // In a drawing tool a double click ends the line being drawn rather than picking anything.
        if (_tool is ShotTool.Arrow or ShotTool.Line or ShotTool.Pen) { FinishLinear(); return; }
        if (_tool == ShotTool.Crop) { FinishCrop(); return; }
        if (_tool is not (ShotTool.Select or ShotTool.Text)) { return; }
        if (_cropId is not null) { EndImageCrop(); return; }
        var hit = _canvas.HitTop(session.Scene, at, Slack, session.Selection);
        if (hit is null) { BeginNewText(at, null); return; }
        if (hit.IsImage && _tool == ShotTool.Select && hit.GroupIds.IsEmpty)
        {
            // A plain picture opens for cropping; a part inside a group opens the group step by step instead.
            Select([hit.Id]);
            BeginImageCrop();
            return;
        }

        if (hit.Kind == ShotKind.Text)
        {
            StartEditText(hit, selectAll: true);
            return;
        }

        // With Ctrl held, the points of anything that has them open for editing, even inside a group.
        if (_tool == ShotTool.Select && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            && ShotPoints.CanEdit(hit)) { EnterPointEdit(hit); return; }

        // Inside a group a double click drops one level, then lets the member be edited.
        if (!hit.GroupIds.IsEmpty && (_editingGroup is null || hit.GroupIds.IndexOf(_editingGroup) != 0))
        {
            var depth = _editingGroup is null ? -1 : hit.GroupIds.IndexOf(_editingGroup);
            // GroupIds runs from the innermost group at index 0 to the outermost at the end. With
            // no open group, or an open group that is not in this list, IndexOf gives -1 and the
            // outermost group (^1) opens first. Otherwise the next group inward opens. For
            // example, with [g0, g1, g2] and g2 open, depth is 2 and g1 opens. The condition above
            // rules out depth 0, so depth - 1 never goes below zero.
            _editingGroup = hit.GroupIds[depth >= 0 ? depth - 1 : ^1];
            Select(Expand(hit, deep: false));
            _canvas.InvalidateOverlay();
            return;
        }

        if (_tool == ShotTool.Select && hit.Kind == ShotKind.Step)
        {
            BeginStepNumber(hit);
            return;
        }

        var hasLabel = hit.Kind == ShotKind.Arrow && session.Scene.Elements.Any(e => e.ContainerId == hit.Id);
        // An arrow carrying a label skips point editing, so its label opens for editing below
        // instead.
        if (_tool == ShotTool.Select && hit.Kind is ShotKind.Arrow or ShotKind.Line && !hasLabel
            && ShotPoints.CanEdit(hit)) { EnterPointEdit(hit); return; }

        // A shape or an arrow opens its label for editing, or starts a new label on it.
        if (hit.Kind <= ShotKind.Arrow)
        {
            var label = session.Scene.Elements.FirstOrDefault(e => e.ContainerId == hit.Id);
            if (label is not null) { StartEditText(label, selectAll: true); return; }
            BeginNewText(at, hit);
        }
    }

    private Cursor SelectCursor(Vec2 at, Point screen)
    {
        // Inside an open point editor the corners are the grab handles, not the box's resize corners.
        if (_pointEditId is not null && PointEditCursor(screen) is { } cursor) { return cursor; }

        // The resize and endpoint handles take hold before the shape under them, so the pointer has to
        // show them the same way or it lies about what a click will grab.
        if (HandleAt(screen) is { } hit)
        {
            return hit.Kind switch
            {
                HandleKind.Rotate => Cursors.Hand,
                HandleKind.Endpoint => Cursors.Cross,
                _ => hit.Handle is ShotHandle.Top or ShotHandle.Bottom ? Cursors.SizeNS
                    : hit.Handle is ShotHandle.Right or ShotHandle.Left ? Cursors.SizeWE
                    : hit.Handle is ShotHandle.TopLeft or ShotHandle.BottomRight ? Cursors.SizeNWSE
                    : Cursors.SizeNESW,
            };
        }

        // The pointer shows that a click grabs something rather than drawing over it.
        return Session is { } session && _canvas.HitTop(session.Scene, at, Slack, session.Selection) is not null
            ? Cursors.SizeAll : Cursors.Arrow;
    }

    private void PaintOverlay(DrawingContext dc)
    {
        if (Session is not { } session) { return; }

        PaintFrame(dc, session.Scene);

        PaintCrop(dc, session.Scene);

        // While a picture is open for cropping, only its crop overlay is drawn. The frames,
        // marquee and snap marks below are skipped.
        if (_cropId is not null && CropTarget() is not null) { PaintCropOverlay(dc); return; }

        // No frames or handles while text is being typed.
        if (_typing is null)
        {
            // One selection frame per object, because each turns on its own.
            var topLevel = SelectedElements.Where(e => e.ContainerId is null).ToList();
            // A single selection already gets the accent frame below, so thin per-object frames
            // appear only for two or more.
            if (topLevel.Count > 1)
            {
                foreach (var item in topLevel) { Outline(dc, ShotGeometry.Bounds(item), item.Angle, ThinPen); }
            }

            if (PointEditElement is { } editing) { PaintPointEdit(dc, editing); }
            else if (Frame() is var (box, angle, target) && _gesture is not (MarqueeGesture or PanGesture or FreehandGesture))
            {
                if (target is not null && UsesEndpoints(target))
                {
                    // A line shows handles at its points instead of a box around it.
                    foreach (var end in ShotGeometry.WorldPoints(target, true))
                    {
                        Knob(dc, _canvas.ToScreen(end), round: true);
                    }
                }
                else if (!JustDrawn)
                {
                    // The padding is 4 screen pixels at any zoom, so the frame does not sit on the
                    // object's edge.
                    Outline(dc, box, angle, AccentPen, pad: 4 / _canvas.Zoom);
                    if (target is not { Locked: true })
                    {
                        // Nothing is grabbed while an object is still being drawn, so it wears no handles.
                        if (!KeepsDrawing)
                        {
                            // The corner handles follow the same rotation as the frame.
                            foreach (var corner in box.Corners()) { Knob(dc, Screen(corner, box, angle), round: false); }
                            Knob(dc, RotatePoint(box, angle), round: true);
                            if (target is not null && ShotPoints.CanEdit(target))
                            {
                                foreach (var point in ShotGeometry.WorldPoints(target, true))
                                {
                                    Knob(dc, _canvas.ToScreen(point), round: true);
                                }
                            }
                        }
                    }
                }
            }
        }

        // A drag box across the empty canvas picks the objects it touches.
        if (_marquee is { } band)
        {
            var at = _canvas.ToScreen(band.TopLeft);
            var to = _canvas.ToScreen(band.BottomRight);
            dc.DrawRectangle(MarqueeFill, AccentPen, new Rect(at, to));
        }

        PaintArea(dc);
        PaintLinearPreview(dc);
        PaintSnap(dc);
    }

    /// <summary>A frame around a box, turned to match the object inside it, grown a little by pad.</summary>
    private void Outline(DrawingContext dc, Box box, double angle, Pen pen, double pad = 0)
    {
        var padded = box.Inflate(pad);
        var corners = padded.Corners().Select(c => Screen(c, padded, angle)).ToArray();

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The fourth side comes from isClosed, so only three more points are joined.
            context.BeginFigure(corners[0], isFilled: false, isClosed: true);
            for (var i = 1; i < 4; i++) { context.LineTo(corners[i], isStroked: true, isSmoothJoin: false); }
        }

        // A frozen geometry cannot be changed afterward, and WPF can render it without tracking
        // changes.
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>A grab point, shared by the resize corners, stretch sides and the two ends of a line.</summary>
    private static void Knob(DrawingContext dc, Point at, bool round)
    {
        if (round) { dc.DrawEllipse(Brushes.White, HandlePen, at, HandleSize / 2, HandleSize / 2); return; }
        dc.DrawRectangle(Brushes.White, HandlePen, new Rect(at.X - HandleSize / 2, at.Y - HandleSize / 2, HandleSize, HandleSize));
    }

    /// <summary>The part of the picture that will be kept while it is being cropped down.</summary>
    private void PaintCrop(DrawingContext dc, ShotScene scene)
    {
        var inProgress = (_gesture as CropGesture)?.Area;
        // A crop being dragged takes precedence over the stored draft.
        if ((inProgress ?? _cropDraft) is not { } kept) { return; }

        var outer = new Rect(_canvas.ToScreen(Vec2.Zero), _canvas.ToScreen(new Vec2(scene.BaseWidth, scene.BaseHeight)));
        var inner = new Rect(_canvas.ToScreen(kept.TopLeft), _canvas.ToScreen(kept.BottomRight));
        // EvenOdd turns the inner rectangle into a hole, so only the cut-off part is shaded.
        var shade = new GeometryGroup { FillRule = FillRule.EvenOdd };
        shade.Children.Add(new RectangleGeometry(outer));
        shade.Children.Add(new RectangleGeometry(inner));
        // Outside the Crop tool the cut-off part is shaded almost black.
        dc.DrawGeometry(_tool == ShotTool.Crop ? CropShade : Freeze(new SolidColorBrush(Color.FromArgb(224, 18, 18, 18))),
            null, shade);
        if (_tool == ShotTool.Crop) { PaintCropFrame(dc, inner, kept.Width, kept.Height); }
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Whether a drag comes to rest on nearby objects and the edges of the view, so frames line up without counting.
    /// Ctrl flips it for the gesture being made.
    /// </summary>
    public bool SnapEnabled
    {
        get => _snapEnabled;
        set
        {
            // Setting the same value again raises no ToolChanged.
            if (_snapEnabled == value) { return; }
            _snapEnabled = value;
            ToolChanged?.Invoke();
        }
    }

    public void ToggleSnap()
    {
        SnapEnabled = !SnapEnabled;
        Notice?.Invoke(SnapEnabled
            ? "스냅 켬 · 다른 도형 · 바탕 가장자리에 붙습니다 · 끄는 중 Ctrl 을 누르면 잠시 끔 · Alt+S"
            : "스냅 끔 · 끄는 중 Ctrl 을 누르면 잠시 켬 · Alt+S");
    }

    /// <summary>Ctrl turns the toggle round for the gesture being made.</summary>
    private bool SnapActive => SnapEnabled != Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

    /// <summary>How far a point may travel to reach a target, so a drag does not stick far off itself.</summary>
    private double SnapDistance => 8 / _canvas.Zoom;

    /// <summary>
    /// What a drag can line up with: everything except the moving objects and the labels bound to them,
    /// plus the visible area of the canvas.
    /// </summary>
    private ShotSnapTargets SnapTargets(IEnumerable<string> exclude, IEnumerable<Vec2>? extra = null)
    {
        // Before the canvas has been laid out it has no size, so the visible area is left out of
        // the targets.
        Box? view = _canvas.ActualWidth > 0 && _canvas.ActualHeight > 0
            ? Box.FromPoints(_canvas.ToScene(new Point()), _canvas.ToScene(new Point(_canvas.ActualWidth, _canvas.ActualHeight)))
            : null;
        // Labels bound to the moving objects travel with them and must not attract them.
        return ShotSnap.Targets(Session!.Scene, WithBoundText(exclude), view: view, extra: extra);
    }

    /// <summary>Moves a point onto the nearest target within reach and remembers what to show for it.</summary>
    private Vec2 Snapped(ref ShotSnapTargets? cache, Func<ShotSnapTargets> targets, Vec2 point, bool x = true, bool y = true)
    {
        // The guide lines are cleared whenever snapping is off, so stale marks do not linger.
        if (!SnapActive) { _snapShown = null; return point; }
        // Targets are collected once and reused through the cache for the rest of the drag.
        cache ??= targets();
        var result = ShotSnap.SnapPoint(cache, point, SnapDistance, x, y);
        _snapShown = result.Snapped ? result : null;
        return point + result.Offset;
    }

    private void PaintSnap(DrawingContext dc)
    {
        if (_snapShown is not { } snap) { return; }
        foreach (var line in snap.Lines)
        {
            dc.DrawLine(SnapPen, _canvas.ToScreen(line.From), _canvas.ToScreen(line.To));
        }
        // Each matched point is marked with a small cross.
        foreach (var point in snap.Points)
        {
            var at = _canvas.ToScreen(point);
            dc.DrawLine(SnapPen, new Point(at.X - SnapMark, at.Y - SnapMark), new Point(at.X + SnapMark, at.Y + SnapMark));
            dc.DrawLine(SnapPen, new Point(at.X - SnapMark, at.Y + SnapMark), new Point(at.X + SnapMark, at.Y - SnapMark));
        }
    }

    public bool IsEditingStep => _stepBox is not null;

    /// <summary>Opens a small box over a step badge so its number can be typed.</summary>
    private void BeginStepNumber(ShotElement step)
    {
        // Any open text edit and any earlier number box are finished and committed first, so only
        // one editor is ever open.
        CommitText();
        EndStepNumber(commit: true);
        if (Session is not { } session) { return; }

        Select([step.Id]);
        _stepId = step.Id;
        var box = new TextBox
        {
            Style = new Style(typeof(TextBox)),
            Text = ShotGeometry.StepNumber(session.Scene, step.Id).ToString(CultureInfo.InvariantCulture),
            MaxLength = ShotElement.MaxStepNumber.ToString(CultureInfo.InvariantCulture).Length,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(230, 30, 30, 30)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(0),
            ToolTip = "딱지 번호 · Enter 로 정하기 · Esc 그만두기 · 비우면 자동 번호(앞 딱지 + 1) · 다음 딱지는 이 번호 + 1 부터",
        };
        AutomationProperties.SetName(box, "딱지 번호");

        // Only digits are taken, whether typed or pasted.
        box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        // Typing is filtered above, but pasting bypasses PreviewTextInput, so pasted text is
        // checked here.
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string text || !text.Trim().All(char.IsAsciiDigit))
            {
                e.CancelCommand();
            }
        });
        box.LostKeyboardFocus += (_, _) =>
        {
            // Only the box that is still current closes itself. A focus loss from a box already
            // replaced by a newer one is ignored.
            if (_stepBox == box) { EndStepNumber(commit: true); }
        };

        _stepBox = box;
        _textLayer.Children.Add(box);
        RepositionStepBox();
        // Focus is taken once the box has loaded. Before that it is not in the visual tree and
        // cannot receive keyboard focus.
        box.Loaded += (_, _) =>
        {
            box.Focus();
            Keyboard.Focus(box);
            box.SelectAll();
        };
    }

    /// <summary>Keeps the number box centred on its badge and sized to it at the current zoom.</summary>
    private void RepositionStepBox()
    {
        if (_stepBox is not { } box || _stepId is null || Session?.Scene.Find(_stepId) is not { } step) { return; }

        var zoom = _canvas.Zoom;
        var bounds = ShotGeometry.Bounds(step);
        // The box is never smaller than 28 px, so it stays usable when zoomed out. For example, a
        // 20-unit badge at zoom 2 gives 40 px, and at zoom 0.5 the box stays at 28.
        var size = Math.Max(28, Math.Max(bounds.Width, bounds.Height) * zoom);
        var center = _canvas.ToScreen(bounds.Center);
        box.Width = size;
        box.Height = size;
        // The font tracks the badge's zoomed size but never drops below 11.
        box.FontSize = Math.Max(11, step.FontSize * zoom);
        Canvas.SetLeft(box, center.X - size / 2);
        Canvas.SetTop(box, center.Y - size / 2);
    }

    /// <summary>Closes the number box; an empty box, or the number the badge would get anyway, goes back to counting on.</summary>
    private void EndStepNumber(bool commit)
    {
        if (_stepBox is not { } box) { return; }

        var id = _stepId;
        // The fields are cleared before the box is removed and focus moves. That way the box's
        // LostKeyboardFocus handler sees _stepBox no longer pointing at it and does not close it a
        // second time.
        _stepBox = null;
        _stepId = null;
        _textLayer.Children.Remove(box);
        _canvas.Focus();

        if (!commit || id is null || Session is not { } session
            || session.Scene.Find(id) is not { Kind: ShotKind.Step }) { return; }

        var text = box.Text.Trim();
        int? start = null;
        if (text.Length > 0)
        {
            // NumberStyles.None rejects signs, spaces and separators. A text that does not parse
            // leaves the badge unchanged rather than resetting it.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number)) { return; }
            // Keeps the start inside the range the box allows, 0 to 9999.
            number = Math.Clamp(number, 0, ShotElement.MaxStepNumber);
            // A typed number equal to the automatic one is stored as null, so the badge keeps
            // following the badge before it instead of being pinned.
            start = number != ShotGeometry.AutoStepNumber(session.Scene, id) ? number : null;
        }

        // The new start is applied to the scene through the session as one edit.
        session.Do(scene => ShotEdits.SetStepStart(scene, id, start), ShotCapture.Immediately, null);
    }

    private bool StepBoxKey(Key key)
    {
        if (key == Key.Enter) { EndStepNumber(commit: true); return true; }
        // Escape closes the box without applying what was typed.
        if (key == Key.Escape) { EndStepNumber(commit: false); return true; }
        return false;
    }
}
