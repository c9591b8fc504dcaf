/*
 * Manages marquee and lasso areas in the shot editor: drawing them with marching ants, copying or
 * cutting their pixels into a new picture layer, and erasing inside them with masks. AddAreaLayer
 * snapshots the area state, gets candidate sources from CopySources, and asks LiftPicture for a
 * file from each. LiftPicture renders through RenderRegion and encodes through Pack. If the area,
 * rings, inversion or scene changed during the await, nothing is applied. The editor fields _area,
 * _areaRings, AreaInverted and _areaLayers are shared by the gesture, painting and layer-choice
 * code, and the copy path clears all of them. DeleteArea picks its targets through EraseTarget,
 * which asks HasInkIn whether any ink lies inside the chosen geometry.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

public sealed partial class ShotEditor
{
    /// <summary>
    /// Async void, so callers learn the outcome only through done. The finally block calls done
    /// exactly once, with true only after a layer was added. After each awaited lift, wanted is
    /// polled, and a false answer ends the copy silently.
    /// </summary>
    private async void AddAreaLayer(Vec2 at, ShotCapture capture, bool cut, Func<bool>? wanted, Action<bool> done)
    {
        if (Busy)
        {
            Notice?.Invoke("앞 작업이 끝난 뒤 다시 해 주세요");
            done(false);
            return;
        }
        if (Session is not { } s || _area is not { } area)
        {
            done(false);
            return;
        }
        // Pending text is committed before the scene is snapshotted, so it is part of what gets
        // copied.
        CommitText();
        // These snapshots are compared again after the await, so a change made during encoding is
        // detected rather than applied to a stale scene.
        var scene = s.Scene;
        var image = _canvas.BaseImage;
        var rings = _areaRings;
        var inverted = AreaInverted;
        // Edges are rounded to whole pixels. For example, X 10.4 and Right 20.6 give left 10,
        // right 21 and width 11.
        double left = Math.Round(area.X), top = Math.Round(area.Y), right = Math.Round(area.Right), bottom = Math.Round(area.Bottom);
        var snapped = new Box(left, top, right - left, bottom - top);
        // When inverted, the kept pixels lie outside the rings, so the new image spans the whole
        // scene frame.
        var box = inverted ? scene.Frame : snapped;
        // A hole is made only for a cut that has a chosen geometry. Its rings later mask the
        // copied pixels out of the source layers.
        var hole = cut && ChosenArea() is { } chosen ? RingsOf(chosen) : null;
        var made = false;
        // Counts work in progress. The finally block balances it on every exit, including early
        // returns.
        _working++;
        try
        {
            // An area under one pixel wide or high after rounding skips copying and ends at the
            // no-picture notice.
            if (snapped.Width >= 1 && snapped.Height >= 1)
            {
                // ToList fixes the source list before any await. Sources are tried in order, and
                // the first one that packs a file wins.
                foreach (var layers in CopySources(scene, at, capture == ShotCapture.Immediately).ToList())
                {
                    var file = await LiftPicture(scene, image, layers, snapped, rings, inverted, box, capture == ShotCapture.Eventually);
                    // A null file means this source had no ink in the area, so the next source is
                    // tried.
                    if (file is null)
                    {
                        if (wanted?.Invoke() == false) return;
                        continue;
                    }
                    if (wanted?.Invoke() == false) return;
                    // Box, rings and hole were built from the earlier state, so any change to
                    // session, scene, area, rings or inversion abandons the copy.
                    if (!ReferenceEquals(Session, s) || !ReferenceEquals(s.Scene, scene) || _area != area || _areaRings != rings || AreaInverted != inverted)
                    {
                        Notice?.Invoke("복사하는 동안 작도가 바뀌어 그만뒀습니다 · 다시 해 주세요");
                        return;
                    }
                    string? id = null;
                    // The add, reorder and optional hole run inside one Do call with the given
                    // capture. The lambda hands the new element's id back out.
                    s.Do(current =>
                    {
                        var (next, added) = ShotEdits.AddImage(current, file, box);
                        id = added;
                        // When copying the base picture (layers null), the new layer is placed
                        // relative to the scene's first element. Otherwise its position comes from
                        // AboveLayers for the copied layers.
                        var above = layers is null ? current.Elements.FirstOrDefault()?.Id : ShotEdits.AboveLayers(current, layers);
                        var moved = ShotEdits.MoveBefore(next, [added], above);
                        return hole is null ? moved : AddHole(moved, layers, hole);
                    }, capture);
                    // With Eventually, the area, rings, inversion and layers are kept in _lifted
                    // so RestoreLift can put them back. Otherwise RememberArea is called.
                    if (capture == ShotCapture.Eventually)
                        _lifted = (area, rings, inverted, _areaLayers);
                    else
                        RememberArea();
                    // The area is cleared both in the session and in the editor fields, so after a
                    // copy no area is left active.
                    s.ForgetArea();
                    _area = null;
                    _areaRings = null;
                    _areaLayers = null;
                    AreaInverted = false;
                    Select([id!]);
                    made = true;
                    // Stops after the first source that produced a layer. The finally block still
                    // reports true.
                    return;
                }
            }
            // Reached only when no source produced a file.
            Notice?.Invoke("복사할 그림이 없습니다 · 고른 자리에 현재 레이어의 그림이 없습니다");
        }
        catch (ArgumentException ex)
        {
            Notice?.Invoke("영역을 복사하지 못했습니다 · " + ex.Message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            CrashGuard.Log("shot-area", ex);
            Notice?.Invoke("영역을 복사하지 못했습니다");
        }
        finally
        {
            _working--;
            // Whatever the outcome, any draft preview is dropped and the canvas repainted.
            if (_liftDraft is not null)
            {
                _liftDraft = null;
                _canvas.InvalidateDraft();
            }
            done(made);
        }
    }

    /// <summary>
    /// The offset is stored even without a draft, so a draft that appears later is drawn already
    /// shifted.
    /// </summary>
    private void MoveLiftDraft(Vec2 offset)
    {
        _liftOffset = offset;
        if (_liftDraft is not null)
            _canvas.InvalidateDraft();
    }

    /// <summary>
    /// Draws the draft at its box moved by the current lift offset.
    /// </summary>
    private void PaintLiftDraft(DrawingContext dc)
    {
        if (_liftDraft is not { } draft) return;
        var at = draft.box;
        dc.DrawImage(draft.picture, new Rect(at.X + _liftOffset.X, at.Y + _liftOffset.Y, at.Width, at.Height));
    }

    /// <summary>
    /// Returns (null, 0) when ink checking finds nothing, so the caller stops. Returns (null, size)
    /// when the PNG exceeds MaxFileBytes and this is not the last try, so the caller retries at
    /// lower detail. The last try ignores the limit.
    /// </summary>
    private static (ShotImageFile? File, long Size) Pack(BitmapSource picture, bool checkInk, bool last)
    {
        if (checkInk && !HasInk(picture))
            return (null, 0);
        var png = ShotPainter.EncodePng(picture);
        if (png.Length > ShotFiles.MaxFileBytes && !last)
            return (null, png.Length);
        var file = ShotImageFile.Create(png, ShotFiles.Png, picture.PixelWidth, picture.PixelHeight);
        // Hold is given the rendered picture alongside the new file.
        ShotImages.Hold(file, picture);
        return (file, png.Length);
    }

    /// <summary>
    /// Converts to Bgra32 and checks every fourth byte from index 3, which is the alpha byte. For a
    /// 2×1 image, indices 3 and 7 are checked. Any nonzero alpha counts as ink.
    /// </summary>
    private static bool HasInk(BitmapSource picture)
    {
        var bgra = new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        for (var i = 3; i < pixels.Length; i += 4)
        {
            if (pixels[i] != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// The area's pixels of <paramref name="layers"/> as a new picture file, or of the base picture
    /// when that is null; outside the rings, or inside them when inverted, stays clear. Null when
    /// nothing there has ink. A draft shows the picture under the pointer while it is packed.
    /// </summary>
    private async Task<ShotImageFile?> LiftPicture(ShotScene scene, BitmapSource? image, HashSet<string>? layers, Box snapped,
        Vec2[][]? rings, bool inverted, Box box, bool draft)
    {
        // Layers are drawn alone, as on a board with no background, over the scene's frame; the
        // rest is hidden rather than left out, so step badges keep their numbers.
        var source = layers is null
            ? scene with { Elements = [] }
            : scene with { Elements = [.. scene.Elements.Select(e => layers.Contains(e.Id) ? e : e with { Hidden = true })], BaseWidth = 0, BaseHeight = 0, Background = null, Crop = scene.Frame };
        // Pictures among the layers are lifted at their own resolution first, and at the scene's
        // when that packs too big.
        var sharp = layers is null ? 1 : ShotPainter.DetailScale(source, source.Elements.Where(e => !e.Hidden), box.Width, box.Height);
        // With extra detail available, the lift tries that scale first and then scale 0. Otherwise
        // only scale 0 is tried.
        foreach (var detail in sharp > 1 ? new[] { sharp, 0 } : [0])
        {
            // The base image is passed only when copying the base. Layer copies render from the
            // scene alone.
            if (RenderRegion(source, layers is null ? image : null, snapped, rings, inverted, detail) is not { } picture) return null;
            if (draft)
            {
                _liftDraft = (picture, box);
                _canvas.InvalidateDraft();
            }
            // Scale 0 is the last try, so Pack accepts it even when the PNG is oversized.
            var last = detail == 0;
            var (file, size) = await OffUi(() => Pack(picture, true, last));
            // A file ends the loop, and so does size 0, since no ink at one scale means none at
            // the other. Only an oversized result falls through to scale 0.
            if (file is not null || size == 0) return file;
        }
        return null;
    }

    /// <summary>
    /// Puts back the area state stashed by AddAreaLayer and clears the stash. Without a stash it
    /// does nothing.
    /// </summary>
    private void RestoreLift()
    {
        if (_lifted is not { } lifted) return;
        var (area, rings, inverted, layers) = lifted;
        _area = area;
        _areaRings = rings;
        AreaInverted = inverted;
        _areaLayers = layers;
        _lifted = null;
    }

    /// <summary>
    /// The selection is read before Tool changes and then reapplied through SelectAuto, so the new
    /// layer stays picked.
    /// </summary>
    private void EndLift()
    {
        _lifted = null;
        var picked = Selection;
        Tool = ShotTool.Select;
        SelectAuto(picked);
        Notice?.Invoke("영역 그림을 복사했습니다 · Ctrl+Z 로 되돌리기");
    }

    /// <summary>
    /// With no area there is nothing to combine, so keys are ignored and Replace is used. Shift
    /// with Alt intersects, Shift alone adds, Alt alone subtracts, and no modifier falls back to
    /// AreaOption.
    /// </summary>
    private AreaMode PressMode()
    {
        if (_area is null) return AreaMode.Replace;
        var keys = Keyboard.Modifiers;
        var shift = keys.HasFlag(ModifierKeys.Shift);
        var alt = keys.HasFlag(ModifierKeys.Alt);
        return (shift, alt) switch
        {
            (true, true) => AreaMode.Intersect,
            (true, false) => AreaMode.Add,
            (false, true) => AreaMode.Subtract,
            _ => AreaOption,
        };
    }

    private void PressArea(Vec2 at, Point screen)
    {
        var mode = PressMode();
        // Pressing inside an existing, non-inverted area in Replace mode moves that area instead
        // of starting a new one.
        if (mode == AreaMode.Replace && !AreaInverted && _area is { } area && AreaHit(at))
        {
            Begin(new AreaMoveGesture { From = area, Rings = _areaRings }, at, screen);
            return;
        }
        // New gestures carry the current area in Before, so Add, Subtract and Intersect have
        // something to combine with.
        Gesture gesture = _tool == ShotTool.Lasso
            ? new LassoGesture { Mode = mode, Before = CurrentArea }
            : new AreaGesture(mode) { Before = CurrentArea };
        Begin(gesture, at, screen);
    }

    private void RefreshAreaCursor()
    {
        if (_tool is not (ShotTool.Marquee or ShotTool.Lasso)) return;
        UpdateCursor();
        _canvas.InvalidateOverlay();
    }

    /// <summary>
    /// The mode comes from the gesture in progress, or from the live modifier keys when there is
    /// none. Replace draws no mark.
    /// </summary>
    private void PaintAreaMark(DrawingContext dc)
    {
        if (_tool is not (ShotTool.Marquee or ShotTool.Lasso)) return;
        var mode = _gesture switch
        {
            AreaGesture area => area.Mode,
            LassoGesture lasso => lasso.Mode,
            null => PressMode(),
            _ => AreaMode.Replace,
        };
        if (mode == AreaMode.Replace) return;
        // The mark's center sits about 12 pixels right of and below the pointer. Each stroke spans
        // 6 pixels: one bar for subtract, a cross for intersect, a plus otherwise.
        var c = new Point(Math.Round(_lastScreen.X) + 12.5, Math.Round(_lastScreen.Y) + 12.5);
        (Point From, Point To)[] lines = mode switch
        {
            AreaMode.Subtract =>
            [
                (new Point(c.X - 3, c.Y), new Point(c.X + 3, c.Y)),
            ],
            AreaMode.Intersect =>
            [
                (new Point(c.X - 3, c.Y - 3), new Point(c.X + 3, c.Y + 3)),
                (new Point(c.X - 3, c.Y + 3), new Point(c.X + 3, c.Y - 3)),
            ],
            _ =>
            [
                (new Point(c.X - 3, c.Y), new Point(c.X + 3, c.Y)),
                (new Point(c.X, c.Y - 3), new Point(c.X, c.Y + 3)),
            ],
        };
        // All back strokes are drawn before any front stroke, so no back stroke covers a front one
        // where the strokes cross.
        foreach (var (from, to) in lines)
            dc.DrawLine(MarkBack, from, to);
        foreach (var (from, to) in lines)
            dc.DrawLine(MarkFront, from, to);
    }

    private static Pen FreezePen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Created once and sharing _antsDash, so animating that dash's offset also moves these dashes.
    /// </summary>
    private Pen AntsFront => _antsFront ??= new Pen(Brushes.White, 1) { DashStyle = _antsDash };

    /// <summary>Marching ants: a black line under white dashes, so they show on any picture.</summary>
    private void DrawAnts(DrawingContext dc, Geometry outline)
    {
        dc.DrawGeometry(null, AntsBack, outline);
        dc.DrawGeometry(null, AntsFront, outline);
    }

    /// <summary>
    /// Maps both corners to screen space and freezes the result.
    /// </summary>
    private Geometry ScreenBox(Box box) =>
        Freeze(new RectangleGeometry(new Rect(_canvas.ToScreen(box.TopLeft), _canvas.ToScreen(box.BottomRight))));

    private IEnumerable<Point> ScreenRing(Vec2[] ring) => ring.Select(p => _canvas.ToScreen(p));

    /// <summary>The size of an area being drawn shows below and right of the pointer, kept on the canvas.</summary>
    private Point SizeLabelAt(FormattedText text) => new(
        Math.Max(4, Math.Min(_lastScreen.X + 18, _canvas.ActualWidth - text.Width - 14)),
        Math.Max(4, Math.Min(_lastScreen.Y + 22, _canvas.ActualHeight - text.Height - 12)));

    /// <summary>
    /// Does nothing when already in the requested state. Turning off removes the animation by
    /// passing null. Turning on moves the dash offset from 0 to 8 every 0.6 seconds, forever, at a
    /// desired 20 frames per second.
    /// </summary>
    private void MarchAnts(bool on)
    {
        if (on == _antsMarching) return;
        _antsMarching = on;
        if (!on)
        {
            _antsDash.BeginAnimation(DashStyle.OffsetProperty, null);
            return;
        }
        var march = new DoubleAnimation(0, 8, TimeSpan.FromSeconds(0.6)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(march, 20);
        _antsDash.BeginAnimation(DashStyle.OffsetProperty, march);
    }

    private void PaintArea(DrawingContext dc)
    {
        // A lasso needs at least two points before it is drawn. Its line is an open, unfilled
        // polyline.
        var lasso = _gesture is LassoGesture { Points: { Count: > 1 } points } ? points : null;
        var draft = (_gesture as AreaGesture)?.Draft;
        // The ants keep marching while a lasso, a draft box or a settled area is on screen.
        MarchAnts(_area.HasValue || lasso != null || draft.HasValue);
        if (lasso != null)
        {
            var line = new StreamGeometry();
            using (var ctx = line.Open())
            {
                ctx.BeginFigure(_canvas.ToScreen(lasso[0]), false, false);
                ctx.PolyLineTo(lasso.Skip(1).Select(p => _canvas.ToScreen(p)).ToList(), true, false);
            }
            line.Freeze();
            DrawAnts(dc, line);
        }
        if (draft is { } drawn)
            DrawAnts(dc, ScreenBox(drawn));
        if (_area is { } area)
        {
            DrawAnts(dc, _areaRings != null ? Polygons(_areaRings.Select(ScreenRing)) : ScreenBox(area));
            // An inverted area also outlines the scene frame, marking everything outside the rings
            // as part of the area.
            if (AreaInverted && Session is { } s)
                DrawAnts(dc, ScreenBox(s.Scene.Frame));
        }
        // The size label shows only during a marquee gesture, using the draft box or else the
        // settled area.
        if (_gesture is AreaGesture && (draft ?? _area) is { } shown)
            SizeLabel(dc, shown.Width, shown.Height, SizeLabelAt);
        PaintAreaMark(dc);
    }

    /// <summary>
    /// Null while there is no area. Otherwise the area's own layers, falling back to the session's
    /// active layers.
    /// </summary>
    public IReadOnlySet<string>? CurrentLayers => _area is null ? null : _areaLayers ?? Session?.ActiveLayers;

    /// <summary>
    /// Ids are expanded and widened with bound text. An empty result means the base picture, so
    /// _areaLayers becomes null and CurrentLayers falls back to the session's now-empty set.
    /// </summary>
    public void SetCurrentLayers(IEnumerable<string> ids)
    {
        if (_area is null || Session is not { } s) return;
        s.ActiveLayers = ShotLayers.Expand(s.Scene, WithBoundText(ids));
        s.NewLayer = null;
        _areaLayers = s.ActiveLayers.Count == 0 ? null : s.ActiveLayers;
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// With an area, choosing the base goes through SetCurrentLayers. Without one, the selection
    /// and active layers are emptied directly.
    /// </summary>
    public void PickBaseLayer()
    {
        if (Session is not { } s) return;
        if (_area is not null)
        {
            SetCurrentLayers(Array.Empty<string>());
            return;
        }
        Select(Array.Empty<string>());
        s.ActiveLayers = new HashSet<string>();
        s.NewLayer = null;
    }

    public bool HasMask =>
        Session is { } s && (s.Scene.BaseMask != null || MaskTargets(s).Any(id => s.Scene.Find(id)?.Mask != null));

    /// <summary>
    /// Selection plus current layers. An id in both appears twice, which only affects the Any
    /// checks that consume this.
    /// </summary>
    private IEnumerable<string> MaskTargets(ShotSession s) =>
        CurrentLayers is { Count: > 0 } layers ? s.Selection.Concat(layers) : s.Selection;

    public void LayerViaCopy() => AreaLayer(false);

    public void LayerViaCut() => AreaLayer(true);

    /// <summary>
    /// Copies or cuts at the area's center with immediate capture. On success it switches to Select
    /// and keeps the new layer picked.
    /// </summary>
    private void AreaLayer(bool cut)
    {
        if (_area is not { } area) return;
        CommitText();
        AddAreaLayer(area.Center, ShotCapture.Immediately, cut, null, done =>
        {
            if (!done) return;
            var picked = Selection;
            Tool = ShotTool.Select;
            Select(picked);
            Notice?.Invoke(cut
                ? "레이어 자르기 · 원본은 마스크로 가렸습니다 · 레이어 메뉴 Clear Mask 로 되살리기 · Ctrl+Z 되돌리기"
                : "레이어 복사 · Ctrl+Z 되돌리기");
        });
    }

    /// <summary>
    /// Clears the masks of any masked target. When none is masked it clears the base mask instead,
    /// and with neither it returns the scene unchanged.
    /// </summary>
    public void ClearMask()
    {
        if (Session is not { } s) return;
        var targets = MaskTargets(s).ToList();
        var anyMasked = targets.Any(id => s.Scene.Find(id)?.Mask != null);
        s.Do(scene => anyMasked
            ? ShotEdits.ClearMask(scene, targets)
            : scene.BaseMask != null ? scene with { BaseMask = null } : scene, ShotCapture.Immediately);
    }

    /// <summary>
    /// Erasing adds a mask hole over the chosen rings rather than removing pixels.
    /// </summary>
    public void DeleteArea()
    {
        if (Busy || Session is not { } s || ChosenArea() is not { } chosen) return;
        CommitText();
        var (may, layers) = EraseTarget(s.Scene, chosen);
        if (!may || RingsOf(chosen) is not { Length: > 0 } hole) return;
        s.Do(scene => AddHole(scene, layers, hole), ShotCapture.Immediately);
        // Reads as: no current layers, or a non-empty set none of whose ids remain in the scene.
        // In that case the erase targets become the current layers. An empty set, meaning the
        // base, is left as it is.
        if (CurrentLayers is null || !CurrentLayers.Any(id => s.Scene.Find(id) is not null) && CurrentLayers.Count > 0)
        {
            _areaLayers = layers;
            s.ActiveLayers = layers ?? [];
        }
        Notice?.Invoke("영역 지움 · 레이어 메뉴 Clear Mask 로 되살리기 · Ctrl+Z 되돌리기");
    }

    /// <summary>
    /// Targets are chosen in priority order. An empty current set means the base. Otherwise,
    /// current layers still in the scene are used, keeping the visible, unlocked ones with ink.
    /// With no current layers in the scene, the topmost visible, unlocked, top-level element with
    /// ink is used. Failing all of these, the base. Each refusal shows a notice explaining why.
    /// </summary>
    private (bool May, HashSet<string>? Layers) EraseTarget(ShotScene scene, Geometry chosen)
    {
        var current = CurrentLayers;
        // Drops ids the scene no longer has. Note that the empty-set case is tested before this
        // list is used.
        var found = current?.Where(id => scene.Find(id) is not null).Select(id => scene.Find(id)).ToList();
        if (current is { Count: 0 })
        {
            if (BaseHasInk(scene, chosen)) return (true, null);
            Notice?.Invoke("바탕 그림의 고른 자리에 지울 것이 없습니다");
            return (false, null);
        }
        if (found is { Count: > 0 })
        {
            var open = found.Where(e => e is not null && !e.Locked && !e.Hidden).ToList();
            var inked = open.Where(e => HasInkIn(scene, e, chosen)).Select(e => e.Id).ToHashSet();
            if (inked.Count > 0) return (true, inked);
            Notice?.Invoke(open.Count > 0
                ? "현재 레이어의 고른 자리에 지울 그림이 없습니다 · 바탕은 레이어 칸에서 바탕 그림을 누른 뒤 지웁니다"
                : found.Any(e => e.Locked) ? "잠긴 레이어입니다 · 잠금을 풀고 지웁니다" : "숨긴 레이어는 지울 수 없습니다");
            return (false, null);
        }
        foreach (var e in scene.Elements.Reverse())
        {
            if (e is not null && !e.Hidden && !e.Locked && e.ContainerId == null && HasInkIn(scene, e, chosen))
                return (true, WithBoundText([e.Id]));
        }
        if (BaseHasInk(scene, chosen)) return (true, null);
        Notice?.Invoke("고른 자리에 지울 그림이 없습니다");
        return (false, null);
    }

    /// <summary>
    /// A board has no base picture. The base is drawn over its full size and tested like any layer.
    /// </summary>
    private bool BaseHasInk(ShotScene scene, Geometry chosen) =>
        !scene.IsBoard && _canvas.BaseImage is { } image &&
        HasInkIn(scene, chosen, new Box(0, 0, scene.BaseWidth, scene.BaseHeight), dc => ShotPainter.DrawBase(dc, image, scene), null);

    /// <summary>
    /// Paint bounds are widened by two on each side. A mosaic is tested as a gray block drawn with
    /// DrawBlock, not through the normal Draw path.
    /// </summary>
    private static bool HasInkIn(ShotScene scene, ShotElement e, Geometry chosen)
    {
        var bounds = ShotGeometry.PaintBounds(e).Inflate(2);
        return e.Kind == ShotKind.Mosaic
            ? HasInkIn(scene, chosen, bounds, dc => ShotPainter.DrawBlock(dc, e, Brushes.Gray), null)
            : HasInkIn(scene, chosen, bounds, null, e);
    }

    private static bool HasInkIn(ShotScene scene, Geometry chosen, Box bounds, Action<DrawingContext>? paint, ShotElement? element)
    {
        // Only the overlap of the bounds with the chosen geometry's box is rendered. No overlap
        // means no ink.
        if (Clip(bounds, BoxOf(chosen.Bounds)) is not { } area) return false;
        var zoom = ShotPainter.FitScale(area, 4e6);
        var context = new PaintContext(null, scene) { Zoom = zoom };
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Scaling and then shifting puts the area's top-left at the bitmap origin. The clip
            // keeps only ink that falls inside the chosen geometry.
            dc.PushTransform(new ScaleTransform(zoom, zoom));
            dc.PushTransform(new TranslateTransform(-area.X, -area.Y));
            dc.PushClip(chosen);
            if (element is not null)
                ShotPainter.Draw(dc, element, context);
            paint?.Invoke(dc);
        }
        // Rounded up to whole pixels, and never smaller than 1×1, so an area that scales to a tiny
        // size still gets a bitmap to test.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(area.Width * zoom)),
            Math.Max(1, (int)Math.Ceiling(area.Height * zoom)),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return HasInk(bitmap);
    }

    private static Box BoxOf(Rect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
}
