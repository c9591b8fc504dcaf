/*
 * Routes keyboard input for the shot editor and hosts image-crop mode. HandleKeyDown unwraps the
 * real key and gives it first to the step box, then to text typing, then to an active gesture.
 * Only after that does it commit pending session work and dispatch by modifier combination: Ctrl,
 * Ctrl+Alt, Alt, Shift, then bare keys. HandleKeyUp commits arrow nudges and ends space-held
 * panning. Crop state lives in _cropId, which CropTarget re-resolves on every use and clears once
 * the image is gone. Edit, Duplicate, Nudge and Flip change the selection through session.Do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    /// <summary>자르는 중인 그림과 그 파일 — 그림이 사라졌으면 자르기를 푼다.</summary>
    private (ShotElement Element, ShotImageFile File)? CropTarget()
    {
        // Crop mode needs both a crop id and an open session; if either is missing there is no
        // target.
        if (_cropId == null || Session is not { } session)
        {
            return null;
        }

        // The id must still resolve to an image element, and the scene must resolve that image's
        // file.
        if (session.Scene.Find(_cropId) is { IsImage: true } element && session.Scene.FileOf(element) is { } file)
        {
            return (element, file);
        }

        // Clearing _cropId here ends crop mode lazily, so every later check of _cropId, including
        // Escape and Enter, sees it as off.
        _cropId = null;
        return null;
    }

    /// <summary>
    /// Returns true when crop mode consumes the press. Handles are tested before the image body, so
    /// a handle over the image edge wins.
    /// </summary>
    private bool PressCrop(Vec2 at, Point screen)
    {
        if (CropTarget() is not { } target)
        {
            return false;
        }

        if (CropHandleAt(target.Element, screen) is { } handle)
        {
            Begin(new ImageCropGesture { From = target.Element, File = target.File, Handle = handle }, at, screen);
            return true;
        }

        // A press on the image body, within Slack, starts a draw gesture for a new crop rectangle.
        if (ShotGeometry.Hit(target.Element, at, Slack, true))
        {
            Begin(new ImageCropDrawGesture { From = target.Element, File = target.File }, at, screen);
            return true;
        }

        // A press outside the image ends crop mode and returns false, so the caller handles the
        // same press normally.
        EndImageCrop();
        return false;
    }

    private ShotHandle? CropHandleAt(ShotElement element, Point screen)
    {
        // Handle positions come from the element's bounds in scene coordinates and are converted
        // to screen with the element's angle before the distance test.
        var box = ShotGeometry.Bounds(element);
        // The first match in yield order wins. Corners come before edge midpoints, so on a tiny
        // image where they overlap, a corner is grabbed.
        foreach (var (handle, at) in CropHandles(box))
        {
            // HandleSize is measured in screen pixels after rotation, so the grab radius stays the same
            // at any zoom and angle.
            if ((Screen(at, box, element.Angle) - screen).Length <= HandleSize)
            {
                return handle;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields eight handles, corners first and then edge midpoints. For a box from (10,20) to
    /// (110,80), Top sits at (60,20) and Right at (110,50).
    /// </summary>
    private static IEnumerable<(ShotHandle Handle, Vec2 At)> CropHandles(Box box)
    {
        var center = box.Center;
        yield return (ShotHandle.TopLeft, new Vec2(box.X, box.Y));
        yield return (ShotHandle.TopRight, new Vec2(box.Right, box.Y));
        yield return (ShotHandle.BottomRight, new Vec2(box.Right, box.Bottom));
        yield return (ShotHandle.BottomLeft, new Vec2(box.X, box.Bottom));
        yield return (ShotHandle.Top, new Vec2(center.X, box.Y));
        yield return (ShotHandle.Right, new Vec2(box.Right, center.Y));
        yield return (ShotHandle.Bottom, new Vec2(center.X, box.Bottom));
        yield return (ShotHandle.Left, new Vec2(box.X, center.Y));
    }

    private void PaintCropDraft(DrawingContext dc)
    {
        if (CropTarget() is not { } target || Session is not { } session)
        {
            return;
        }

        // Draws the image region outside the crop with a fixed 0.35 factor, the current zoom and
        // the canvas's decoded images.
        ShotPainter.DrawImageOutsideCrop(dc, target.Element, session.Scene, 0.35, _canvas.Zoom, _canvas.Paint.Decoded);
    }

    private void PaintCropOverlay(DrawingContext dc)
    {
        if (CropTarget() is not { } target)
        {
            return;
        }

        var element = target.Element;
        var box = ShotGeometry.Bounds(element);
        // An unrotated image gets an axis-aligned crop frame built from a WPF Rect. A rotated one
        // falls back to outlines and knobs, because a Rect cannot carry an angle.
        if (element.Angle == 0)
        {
            var crop = ShotGeometry.ImageCrop(element, target.File);
            // The frame spans the box's screen corners and also receives the crop's width and
            // height from ImageCrop.
            PaintCropFrame(dc, new Rect(_canvas.ToScreen(box.TopLeft), _canvas.ToScreen(box.BottomRight)), crop.Width, crop.Height);
            return;
        }

        Outline(dc, box, element.Angle, CropPen, 0);
        // The second outline passes 1 / Zoom as its last argument, so at zoom 2 it is 0.5.
        Outline(dc, box, element.Angle, AccentPen, 1 / _canvas.Zoom);
        // Knobs are drawn at the same eight positions that CropHandleAt tests, so what is shown
        // matches what can be grabbed.
        foreach (var (_, at) in CropHandles(box))
        {
            Knob(dc, Screen(at, box, element.Angle), false);
        }
    }

    /// <summary>색 고르기 창을 열어 달라 — 참이면 앞색, 거짓이면 뒷색.</summary>
    public event Action<bool>? ColorPopupRequested;

    /// <summary>더 풀 것이 없을 때 Esc 로 닫기를 청한다.</summary>
    public event Action? CloseRequested;

    /// <summary>Ctrl+S — 저장을 청한다.</summary>
    public event Action? SaveRequested;

    /// <summary>
    /// 키를 받는다 — 처리했으면 참.
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        if (Session is not { } session)
        {
            return false;
        }

        // Unwraps IME and system keys, so Alt combinations (reported as Key.System) and keys typed
        // while an IME is active match their actual key.
        var key = RealKey(e);
        var modifiers = _modifiers();
        var accel = modifiers.HasFlag(ModifierKeys.Control);
        var shift = modifiers.HasFlag(ModifierKeys.Shift);
        var alt = modifiers.HasFlag(ModifierKeys.Alt);

        // Shift and Alt presses refresh the area cursor before any early return, so it updates
        // even while typing or dragging.
        if (key is Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt)
        {
            RefreshAreaCursor();
        }

        // While a step number is being edited, StepBoxKey decides every key.
        if (IsEditingStep)
        {
            return StepBoxKey(key);
        }

        // While typing text, only Escape or Ctrl+Enter are taken, and both commit the text. Other
        // keys return false so the text box receives them.
        if (IsTyping)
        {
            if (key == Key.Escape || (key == Key.Enter && accel))
            {
                CommitText();
                return true;
            }

            return false;
        }

        // During a gesture every key is swallowed so no shortcut can change state mid-drag. Escape
        // cancels the gesture through EndGesture(true).
        if (_gesture != null)
        {
            if (key == Key.Escape)
            {
                EndGesture(true);
            }

            return true;
        }

        // Any non-arrow key, modifiers included, first commits pending session work. Arrows skip
        // this so repeated nudges stay in one committable step, which HandleKeyUp commits on
        // release.
        if (key is not (Key.Left or Key.Right or Key.Up or Key.Down))
        {
            session.Commit();
            StepArea();
        }

        // Only the first Space press starts hand panning. Auto-repeated Space events find no later
        // case and return false.
        if (key == Key.Space && !e.IsRepeat)
        {
            _spaceHeld = true;
            UpdateCursor();
            return true;
        }

        if (key == Key.Escape)
        {
            return Escape();
        }

        // Enter in crop mode ends it; this check sits before the Ctrl block, so Ctrl+Enter ends
        // crop mode too.
        if (_cropId != null && key == Key.Enter)
        {
            EndImageCrop();
            return true;
        }

        // Keys with Ctrl but no Alt that match no case return false here, so Ctrl+letter never
        // reaches the bare-key tool shortcuts.
        if (accel && !alt)
        {
            switch (key)
            {
                // Redo is reachable both as Ctrl+Shift+Z and as Ctrl+Y.
                case Key.Z:
                    if (shift)
                    {
                        RestoreStep(session.Redo);
                    }
                    else
                    {
                        RestoreStep(session.Undo);
                    }
                    return true;

                case Key.Y:
                    RestoreStep(session.Redo);
                    return true;

                case Key.S:
                    SaveRequested?.Invoke();
                    return true;

                case Key.A:
                    // Ctrl+A depends on mode. Point editing selects every point index,
                    // selection-area tools take the whole frame as the area, and otherwise
                    // elements are selected.
                    if (IsEditingPoints)
                    {
                        // A line with 4 points selects indices 0 to 3. With no point-edit element
                        // the range is empty.
                        SelectPoints(Enumerable.Range(0, PointEditElement?.Points.Length ?? 0));
                        return true;
                    }

                    if (_tool is ShotTool.Marquee or ShotTool.Lasso)
                    {
                        SetArea(session.Scene.Frame, false);
                        return true;
                    }

                    SelectAll();
                    return true;

                case Key.D:
                    // Ctrl+Shift+D reselects. Plain Ctrl+D releases an active area before it ever
                    // duplicates.
                    if (shift)
                    {
                        Reselect();
                        return true;
                    }

                    if (Area != null)
                    {
                        ClearArea();
                        Notice?.Invoke("영역 풀림 · Ctrl+Shift+D 로 다시 고르기");
                        return true;
                    }

                    Duplicate();
                    return true;

                // Ctrl+Backspace or Ctrl+Delete fills with the background color once per press;
                // repeats are swallowed. With Shift it breaks and returns false.
                case Key.Back or Key.Delete:
                    if (!shift)
                    {
                        if (!e.IsRepeat)
                        {
                            Fill(BackgroundColor);
                        }

                        return true;
                    }
                    break;

                case Key.C:
                    // Ctrl+C copies the area if one exists, otherwise the rendered image if
                    // something was just drawn, otherwise the selected elements.
                    if (Area != null)
                    {
                        CopyArea();
                        return true;
                    }

                    if (JustDrawn)
                    {
                        CopyImage();
                        return true;
                    }

                    Copy();
                    return true;

                case Key.I:
                    if (shift)
                    {
                        InvertArea();
                        return true;
                    }
                    break;

                case Key.J:
                    // Ctrl+J needs an area. Shift moves the area into a new layer by cutting
                    // instead of copying.
                    if (Area != null)
                    {
                        if (shift)
                        {
                            LayerViaCut();
                        }
                        else
                        {
                            LayerViaCopy();
                        }

                        return true;
                    }
                    break;

                case Key.X:
                    Cut();
                    return true;

                case Key.V:
                    Paste();
                    return true;

                case Key.G:
                    if (shift)
                    {
                        Edit(ShotEdits.Ungroup);
                        return true;
                    }

                    Edit(ShotEdits.Group);
                    return true;

                case Key.L:
                    if (shift)
                    {
                        Edit(ShotEdits.ToggleLock);
                        return true;
                    }
                    break;

                case Key.OemOpenBrackets:
                    // Brackets step the selection one place in stacking order; with Shift they
                    // jump to the very back or front.
                    Reorder(shift ? ShotOrder.ToBack : ShotOrder.Backward);
                    return true;

                case Key.OemCloseBrackets:
                    Reorder(shift ? ShotOrder.ToFront : ShotOrder.Forward);
                    return true;

                case Key.OemComma:
                    if (shift)
                    {
                        // The scale factors 1/1.1 and 1.1 are inverses, so shrinking and then
                        // growing a size of 20 goes to about 18.18 and back to 20.
                        ScaleFont(1 / 1.1);
                        return true;
                    }
                    break;

                case Key.OemPeriod:
                    if (shift)
                    {
                        ScaleFont(1.1);
                        return true;
                    }
                    break;

                case Key.Left or Key.Right or Key.Up or Key.Down:
                    if (shift)
                    {
                        // Ctrl+Shift+arrows align the selection. Without Shift, Ctrl+arrow falls
                        // through and returns false.
                        Align(key);
                        return true;
                    }
                    break;

                case Key.Add or Key.OemPlus:
                    // 1.25 and 0.8 multiply to 1, so zooming in and then out returns to the same
                    // zoom.
                    ZoomBy(1.25);
                    return true;

                case Key.Subtract or Key.OemMinus:
                    ZoomBy(0.8);
                    return true;

                case Key.D0:
                case Key.NumPad0:
                    // Ctrl+0 resets zoom to 1 around the view center, while bare 0 picks the
                    // Eraser through ToolFor.
                    _canvas.ZoomAt(ViewCenter, 1);
                    return true;

                case Key.Oem7:
                    ToggleGrid();
                    return true;

                case Key.Enter:
                    // Ctrl+Enter toggles point editing; StartPointEdit decides whether the key
                    // counts as handled.
                    if (IsEditingPoints)
                    {
                        EndPointEdit();
                        return true;
                    }

                    return StartPointEdit(true);
            }

            return false;
        }

        // With Ctrl+Alt, only C and V (copy and paste style) are handled.
        if (accel && alt)
        {
            if (key == Key.C)
            {
                CopyStyle();
                return true;
            }

            if (key == Key.V)
            {
                PasteStyle();
                return true;
            }

            return false;
        }

        if (alt && shift && key == Key.C)
        {
            CopyImage();
            return true;
        }

        if (alt && !shift && key == Key.S)
        {
            ToggleSnap();
            return true;
        }

        // The is-pattern binds before &&, so this reads Alt, no Shift, and the key is Backspace or
        // Delete. It fills with the foreground color once per press.
        if (alt && !shift && key is Key.Back or Key.Delete)
        {
            if (!e.IsRepeat)
            {
                Fill(ForegroundColor);
            }

            return true;
        }

        // Any other Alt combination returns false; a press of Alt itself returns true.
        if (alt)
        {
            return key is Key.LeftAlt or Key.RightAlt;
        }

        if (shift)
        {
            switch (key)
            {
                case Key.D1: _canvas.FitToView(30); return true;
                case Key.D2: FitSelection(); return true;
                case Key.H: Flip(true); return true;   // 수평 뒤집기
                case Key.V: Flip(false); return true;  // 수직 뒤집기

                case Key.P:
                    PickTool(ShotTool.Highlighter);
                    return true;

                case Key.M:
                    PickTool(ShotTool.Mosaic);
                    return true;

                case Key.L:
                    PickTool(ShotTool.Lasso);
                    return true;

                case Key.B:
                    PickTool(ShotTool.Bucket);
                    return true;

                case Key.S:
                    PickColor(true);
                    return true;

                case Key.G:
                    PickColor(false);
                    return true;

                case Key.Left or Key.Right or Key.Up or Key.Down:
                    // Shift+arrows move 10 units when an area exists and 5 otherwise, against 1
                    // for bare arrows.
                    Nudge(key, Area != null ? 10 : 5, e.IsRepeat);
                    return true;
            }

            return false;
        }

        switch (key)
        {
            // Delete removes the area's contents first (once per press), else the selected points
            // while point editing, else the selected elements.
            case Key.Back or Key.Delete:
                if (Area != null)
                {
                    if (!e.IsRepeat)
                    {
                        DeleteArea();
                    }

                    return true;
                }

                if (IsEditingPoints)
                {
                    DeleteSelectedPoints();
                    return true;
                }

                Delete();
                return true;

            case Key.Left or Key.Right or Key.Up or Key.Down:
                Nudge(key, 1, e.IsRepeat);
                return true;

            // Enter finishes the innermost pending work in turn: point edit, linear drawing, crop
            // draft. Only then does it enter the single selected element.
            case Key.Enter:
                if (IsEditingPoints)
                {
                    EndPointEdit();
                    return true;
                }

                if (_linear != null)
                {
                    FinishLinear();
                    return true;
                }

                if (_cropDraft != null)
                {
                    FinishCrop();
                    return true;
                }

                return EnterSelected();

            case Key.Q:
                ToolLocked = !ToolLocked;
                Notice?.Invoke(ToolLocked ? "도구 잠금 · 그린 뒤에도 도구가 남습니다" : "도구 잠금 풀림");
                // ToolChanged fires because the lock state changed even though the tool did not.
                ToolChanged?.Invoke();
                return true;

            case Key.S:
                ColorPopupRequested?.Invoke(true);
                return true;

            case Key.G:
                ColorPopupRequested?.Invoke(false);
                return true;

            case Key.X:
                if (!e.IsRepeat)
                {
                    SwapColors();
                }
                return true;

            case Key.D:
                if (!e.IsRepeat)
                {
                    ResetColors();
                }
                return true;

            case Key.OemOpenBrackets:
                // If ResizeBrush declines, the break leads to ToolFor, which maps no bracket key,
                // so the key returns false.
                if (ResizeBrush(-1))
                {
                    return true;
                }
                break;

            case Key.OemCloseBrackets:
                if (ResizeBrush(1))
                {
                    return true;
                }
                break;

            // This case runs before ToolFor, so 7, P and NumPad7 pick PencilTool, and ToolFor's
            // Freedraw entry for those keys is not reached from here.
            case Key.D7 or Key.P or Key.NumPad7:
                PickTool(PencilTool);
                return true;

            // A while the Arrow tool is active flips the arrow style instead of re-picking the
            // tool. The notice reads Defaults.ArrowType after ApplyStyle.
            case Key.A when _tool == ShotTool.Arrow:
                ApplyStyle(s => s.Flipped(), null);
                Notice?.Invoke(Defaults.ArrowType == ShotArrowType.Round ? "곡선 화살표" : "직선 화살표");
                return true;
        }

        if (ToolFor(key) is { } tool)
        {
            // The crop tool toggles crop mode rather than being picked like the other tools.
            if (tool == ShotTool.Crop)
            {
                ToggleCrop();
            }
            else
            {
                PickTool(tool);
            }

            return true;
        }

        return false;
    }

    /// <summary>격자를 켜고 끈다.</summary>
    public void ToggleGrid()
    {
        _canvas.ShowGrid = !_canvas.ShowGrid;
        // The notice reads ShowGrid after the flip, so it describes the new state.
        Notice?.Invoke(_canvas.ShowGrid ? "격자 켬 · Ctrl+' 로 끄기" : "격자 끔");
    }

    /// <summary>
    /// 입력기·시스템 키에 가려진 실제 키를 꺼낸다.
    /// </summary>
    public static Key RealKey(KeyEventArgs e) => e.Key switch
    {
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.System => e.SystemKey,
        _ => e.Key,
    };

    /// <summary>키를 놓는다 — 스페이스를 놓아 손 이동을 끝냈으면 참.</summary>
    public bool HandleKeyUp(KeyEventArgs e)
    {
        // Shift or Alt releases refresh the area cursor just as presses do, so it tracks the
        // modifier state both ways.
        var key = RealKey(e);
        if (key is Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt)
        {
            RefreshAreaCursor();
        }

        // The is-pattern binds before &&. Releasing an arrow outside a gesture commits the nudges
        // that repeats gathered, and steps the area.
        if (key is Key.Left or Key.Right or Key.Up or Key.Down && _gesture == null)
        {
            Session?.Commit();
            StepArea();
        }

        // Returns true only when a held Space is released; every other key-up returns false.
        if (key != Key.Space || !_spaceHeld)
        {
            return false;
        }

        _spaceHeld = false;
        UpdateCursor();
        return true;
    }

    /// <summary>
    /// Digits, letters and the numeric pad map to shared tools, and unmapped keys give null.
    /// </summary>
    private static ShotTool? ToolFor(Key key) => key switch
    {
        Key.H => ShotTool.Hand,
        Key.D1 or Key.V or Key.NumPad1 => ShotTool.Select,
        Key.D2 or Key.R or Key.NumPad2 => ShotTool.Rectangle,
        Key.D3 or Key.NumPad3 => ShotTool.Diamond,
        Key.D4 or Key.O or Key.NumPad4 => ShotTool.Ellipse,
        Key.D5 or Key.A or Key.NumPad5 => ShotTool.Arrow,
        Key.D6 or Key.L or Key.NumPad6 => ShotTool.Line,
        Key.D7 or Key.P or Key.NumPad7 => ShotTool.Freedraw,
        Key.B => ShotTool.Pen,
        Key.D8 or Key.T or Key.NumPad8 => ShotTool.Text,
        Key.D0 or Key.E or Key.NumPad0 => ShotTool.Eraser,
        Key.M => ShotTool.Marquee,
        Key.N => ShotTool.Step,
        Key.C => ShotTool.Crop,
        Key.I => ShotTool.Eyedropper,
        Key.U => ShotTool.StraightLine,
        _ => null,
    };

    /// <summary>
    /// Esc — 가장 안쪽의 일부터 하나씩 풀고, 풀 것이 없으면 닫기를 청한다.
    /// </summary>
    private bool Escape()
    {
        // Each branch undoes one layer and returns, so repeated Escape presses peel the state from
        // the innermost outward.
        if (_gesture != null)
        {
            EndGesture(true);
            return true;
        }

        if (_cropId != null)
        {
            EndImageCrop();
            return true;
        }

        if (_linear != null)
        {
            FinishLinear();
            return true;
        }

        if (_pointEditId != null)
        {
            EndPointEdit();
            return true;
        }

        if (_tool == ShotTool.Crop)
        {
            ToggleCrop();
            Notice?.Invoke("자르기 풀림");
            return true;
        }

        if (_area != null)
        {
            ClearArea();
            Notice?.Invoke("영역 풀림");
            return true;
        }

        // Leaving a group steps _editingGroup to the next id in the first member's GroupIds. With
        // [g1, g2, g3], leaving g1 gives g2, and leaving g3 gives null. The members of the group
        // just left become selected.
        if (_editingGroup != null)
        {
            var group = _editingGroup;
            var member = Session!.Scene.Elements.FirstOrDefault(x => x.GroupIds.Contains(group));
            var index = member == null ? -1 : member.GroupIds.IndexOf(group);
            _editingGroup = member == null || index + 1 >= member.GroupIds.Length ? null : member.GroupIds[index + 1];
            if (member != null)
            {
                Select(Session.Scene.Elements.Where(x => x.GroupIds.Contains(group)).Select(x => x.Id));
            }

            _canvas.InvalidateOverlay();
            return true;
        }

        // With nothing else active, Escape first clears the selection and returns to the Select
        // tool. Only a further Escape asks to close.
        if (!Selection.IsEmpty || _tool != ShotTool.Select)
        {
            Select(Array.Empty<string>());
            Tool = ShotTool.Select;
            _canvas.InvalidateOverlay();
            return true;
        }

        // Reached only when nothing remains to undo; the key is still reported as handled.
        CloseRequested?.Invoke();
        return true;
    }

    /// <summary>
    /// Enter — 고른 하나로 들어간다: 글은 고치고, 그림은 자르고, 선은 점을 고치고, 도형은 안의 글을 쓴다.
    /// </summary>
    private bool EnterSelected()
    {
        // Enter acts only when exactly one element is selected.
        if (SelectedElements is not { Count: 1 } selected)
        {
            return false;
        }

        var e = selected[0];
        if (e.Kind == ShotKind.Text)
        {
            StartEditText(e, false);
            return true;
        }

        if (e.IsImage)
        {
            return BeginImageCrop();
        }

        if (e.Kind == ShotKind.Line)
        {
            return StartPointEdit(false);
        }

        if (e.Kind is ShotKind.Rectangle or ShotKind.Diamond or ShotKind.Ellipse or ShotKind.Arrow)
        {
            // For a shape, the text whose ContainerId is the shape's id is edited. If none exists,
            // new text starts at the shape's center, tied to that shape.
            var label = Session!.Scene.Elements.FirstOrDefault(x => x.ContainerId == e.Id);
            if (label != null)
            {
                StartEditText(label, false);
            }
            else
            {
                BeginNewText(ShotGeometry.Bounds(e).Center, e);
            }

            return true;
        }

        return false;
    }

    /// <summary>고른 것과 거기 붙은 글에 편집 하나를 건다.</summary>
    private void Edit(Func<ShotScene, IEnumerable<string>, ShotScene> edit)
    {
        if (Session is not { } session || session.Selection.IsEmpty)
        {
            return;
        }

        // The selected ids pass through WithBoundText before the edit, and the change is recorded
        // at once.
        var ids = WithBoundText(session.Selection);
        session.Do(scene => edit(scene, ids), ShotCapture.Immediately);
    }

    /// <summary>고른 것을 지운다.</summary>
    public void Delete() => Edit((scene, ids) => ShotEdits.Remove(scene, ids));

    /// <summary>잠기거나 숨은 것, 도형에 붙은 글을 빼고 모두 고른다.</summary>
    public void SelectAll()
    {
        if (Session is not { } session)
        {
            return;
        }

        Tool = ShotTool.Select;
        // Locked, hidden and container-bound text are excluded; clearing _autoSelection marks this
        // selection as chosen by the user.
        Select(session.Scene.Elements.Where(e => !e.Locked && !e.Hidden && e.ContainerId == null).Select(e => e.Id));
        _autoSelection = null;
    }

    private void RestoreStep(Func<bool> step)
    {
        // If the session has nothing to restore, the selection and area stay untouched.
        if (!step())
        {
            return;
        }

        if (Session is { } session)
        {
            if (!session.Selection.IsEmpty)
            {
                // A non-empty restored selection is kept as the automatic selection, and the area
                // is reloaded from the session.
                _autoSelection = session.Selection;
            }

            LoadArea(session.Area);
        }
    }

    /// <summary>
    /// 고른 모양을 조금 비켜 복제한다.
    /// </summary>
    public void Duplicate()
    {
        if (Session is not { } session || session.Selection.IsEmpty)
        {
            return;
        }

        var ids = WithBoundText(session.Selection);
        IReadOnlyList<string> copies = Array.Empty<string>();
        // Dividing by zoom keeps the offset at 10 screen pixels: at zoom 2 copies move 5 scene
        // units.
        var by = new Vec2(10, 10) / _canvas.Zoom;
        session.Do(scene =>
        {
            var (next, made) = ShotEdits.Duplicate(scene, ids, by);
            // The new ids are captured from inside the edit callback. Only copies not bound to a
            // container are then auto-selected.
            copies = made;
            return next;
        });

        SelectAuto(copies.Where(id => session.Scene.Find(id)?.ContainerId == null));
    }

    private void Nudge(Key key, double step, bool repeat)
    {
        if (Session is not { } session)
        {
            return;
        }

        // Any key other than Left, Right or Up moves down; callers pass only arrow keys.
        Vec2 by = key switch
        {
            Key.Left => new Vec2(-step, 0),
            Key.Right => new Vec2(step, 0),
            Key.Up => new Vec2(0, -step),
            _ => new Vec2(0, step),
        };

        if (Area != null)
        {
            NudgeArea(by);
            return;
        }

        if (session.Selection.IsEmpty)
        {
            return;
        }

        // Repeats use a committable capture so a held arrow builds one step, which HandleKeyUp
        // commits on release.
        var capture = repeat ? ShotCapture.Committable : ShotCapture.Immediately;
        // During point editing with points selected, only those points move instead of whole
        // elements.
        if (IsEditingPoints && !_pointSelection.IsEmpty)
        {
            MoveSelectedPoints(by, capture);
            return;
        }

        var ids = WithBoundText(session.Selection);
        session.Do(scene => ShotEdits.Replace(scene, scene.Elements.Where(e => ids.Contains(e.Id)).Select(e => ShotGeometry.Move(e, by))), capture);
    }

    /// <summary>
    /// 되돌리기.
    /// </summary>
    public void Undo()
    {
        if (Session is { } s)
        {
            RestoreStep(s.Undo);
        }
    }

    /// <summary>
    /// 다시 하기.
    /// </summary>
    public void Redo()
    {
        if (Session is { } s)
        {
            RestoreStep(s.Redo);
        }
    }

    /// <summary>
    /// 고른 것이 있는지.
    /// </summary>
    public bool HasSelection => Session is { Selection.IsEmpty: false };

    /// <summary>
    /// 고른 모양을 함께 차지한 칸 안에서 뒤집는다.
    /// </summary>
    public void FlipSelection(bool horizontal) => Flip(horizontal);

    /// <summary>화면에 맞춘다.</summary>
    public void FitOnScreen() => _canvas.FitToView(30);

    /// <summary>실제 픽셀 크기로 본다.</summary>
    public void ActualPixels() => _canvas.ZoomAt(ViewCenter, 1);

    private void Flip(bool horizontal)
    {
        if (Session is not { } session)
        {
            return;
        }

        // Container-bound text is left out of the flip; LayoutBound, called on the flipped
        // elements, adds further elements to the same Replace.
        var edited = SelectedElements.Where(e => e.ContainerId == null)
                                     .ToList();
        if (edited.Count == 0)
        {
            return;
        }

        var common = ShotGeometry.CommonBounds(edited);
        // Passing the same common bounds as both source and target keeps the group in place while
        // mirroring each element along one axis.
        var next = edited.Select(e => ShotGeometry.FitInGroup(e, common, common, horizontal, !horizontal)).ToList();
        next.AddRange(LayoutBound(next));
        session.Do(scene => ShotEdits.Replace(scene, next));
    }
}
