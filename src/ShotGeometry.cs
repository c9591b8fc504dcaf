using System.Collections.Immutable;

namespace EVRARO.Shot;

public static class ShotGeometry
{
    public const double SoftReach = 1.5;

    // The widest pen-pressure scale, which bounds how far a pressure stroke's ink reaches
    // past its element box.
    public const double MaxPenScale = 1.5;

    public static Box Bounds(ShotElement e)
    {
        if (!e.IsLinear || e.Points.IsDefaultOrEmpty)
            return new Box(e.X, e.Y, e.Width, e.Height);
        var local = Box.Around(e.Points);
        return new Box(e.X + local.X, e.Y + local.Y, local.Width, local.Height);
    }

    // The axis-aligned box around the element's corners as turned by its angle.
    public static Box RotatedBounds(ShotElement e)
    {
        var box = Bounds(e);
        if (e.Angle == 0) return box;
        var center = box.Center;
        return Box.Around(box.Corners().Select(p => p.Rotate(center, e.Angle)));
    }

    // The rotated box grown by whatever ink reaches past it: the stroke, arrow heads,
    // rough outlines, or the widest pressure of a freehand stroke.
    public static Box PaintBounds(ShotElement e)
    {
        if (e.IsImage || e.Kind == ShotKind.Mosaic) return RotatedBounds(e);
        // An outside-aligned stroke lies wholly past the edge, so it pads by its full width. Other
        // alignments pad by half the width. Rough outlines add two widths because they can wander.
        var pad = (e.Style.StrokeAlign == ShotStrokeAlign.Outside ? e.Style.StrokeWidth : e.Style.StrokeWidth / 2)
            + (HasHeads(e) ? ArrowHeadLength(e) : 0)
            + (e.Style.Roughness > 0 ? e.Style.StrokeWidth * 2 : 0);
        // Pressure and soft-tip strokes replace the pad rather than adding to it. Their ink
        // reaches at most half the widest pen scale times the width. Example: width 4 gives a pad
        // of 3.
        if (e.Kind == ShotKind.Freedraw && (!e.Pressures.IsDefaultOrEmpty || e.Style.Tip == "soft"))
            pad = e.Style.StrokeWidth * MaxPenScale / 2;
        return RotatedBounds(e).Inflate(pad);
    }

    // The stroke's points as drawn: a freehand stroke without pressure is stabilized by its
    // smoothing setting. Pressure strokes keep their raw samples.
    public static Vec2[] StrokePoints(ShotElement e, bool rotated = true)
    {
        var points = WorldPoints(e, rotated);
        if (e.Kind != ShotKind.Freedraw || e.Style.Smoothing <= 0 || !e.Pressures.IsDefaultOrEmpty)
            return points;
        return Stabilize(points, e.Style.Smoothing);
    }

    // The effective reaction time (ms) of each stroke-smoothing setting, interpolated
    // between the anchors so the slider is a single smooth lag curve.
    static readonly (double Setting, double Ms)[] SmoothingLags =
    [
        (0, 0), (5, 5.2), (10, 7.2), (15, 8.7), (25, 15.4),
        (34, 23), (50, 39.2), (75, 53.8), (100, 68.7),
    ];

    // The reaction time (ms) for a smoothing setting in percent.
    public static double SmoothingLag(int percent)
    {
        var p = Math.Clamp(percent, 0, 100);
        for (var i = 1; i < SmoothingLags.Length; i++)
        {
            // Finds the first anchor at or above the setting and interpolates linearly from the
            // one below it. Example: 30% lies between (25, 15.4) and (34, 23), which gives 15.4 +
            // 7.6 × 5/9 ≈ 19.6 ms.
            if (p > SmoothingLags[i].Setting) continue;
            var (s0, m0) = SmoothingLags[i - 1];
            var (s1, m1) = SmoothingLags[i];
            return m0 + (m1 - m0) * (p - s0) / (s1 - s0);
        }
        // This is reached only if no anchor holds the clamped setting, which the final anchor at
        // 100 rules out. It stays as a fallback.
        return SmoothingLags[^1].Ms;
    }

    // A damped follower of the raw samples, stepped at even distances along the stroke
    // rather than by time, so it lags the same however fast the stroke is drawn. A point is
    // emitted once the follower has moved far enough; the last raw point is always kept.
    public static Vec2[] Stabilize(IReadOnlyList<Vec2> points, int percent)
    {
        var lag = SmoothingLag(percent);
        // Fewer than three points, or zero smoothing, have nothing to stabilize, and a copy is
        // returned.
        if (lag <= 0 || points.Count < 3) return points.ToArray();

        var length = 0.0;
        for (var i = 1; i < points.Count; i++)
            length += (points[i] - points[i - 1]).Length;

        var h = Math.Max(0.5, length / 20000);
        // The follower's per-step gain. One step of length h with lag L moves it 1 - e^(-h/L) of
        // the way to the target, so the lag reads in distance as well as in the listed
        // milliseconds. Example: h = 0.5 and L = 39.2 give a gain of about 0.0127.
        var gain = 1 - Math.Exp(-h / lag);

        // A point is emitted only after the follower has moved at least one unit, and at least two
        // steps' worth on coarse strokes. This keeps dense input from doubling the output.
        var emit = Math.Max(1, h * 2);

        var position = points[0];
        var result = new List<Vec2> { position };
        var last = position;
        var remaining = h;
        for (var i = 1; i < points.Count; i++)
        {
            var from = points[i - 1];
            var delta = points[i] - from;
            var mark = 0.0;
            // A segment can hold several steps, or none. Whatever is left over carries into the
            // next segment through `remaining`, so the spacing stays even across sample
            // boundaries.
            while (delta.Length - mark >= remaining)
            {
                mark += remaining;
                remaining = h;
                position += (from + delta * (mark / delta.Length) - position) * gain;
                if ((position - last).Length >= emit)
                {
                    result.Add(position);
                    last = position;
                }
            }
            // The part of the segment after the last step is taken from the distance still owed.
            // The next step then lands exactly h along the path from the previous one.
            remaining -= delta.Length - mark;
        }

        // The follower's final position is kept even when it moved less than `emit`, and then the
        // raw end point is added. The stroke therefore always finishes where the pen lifted.
        if ((position - last).Length > 1e-9)
            result.Add(position);
        if ((points[^1] - position).Length > 1e-9)
            result.Add(points[^1]);
        return [.. result];
    }

    // The stroke width scale for a pen pressure, from a light touch to a firm one.
    public static double PenScale(double pressure) => 0.4 + 1.1 * Math.Clamp(pressure, 0, 1);

    // A pressure for the next synthesized point from how far the pen moved relative to
    // `size`: the faster, the lighter. It eases from the previous pressure, so the change
    // along the stroke is tapered rather than stepped.
    public static float NextPressure(float previous, double distance, double size)
    {
        // Guards against a zero or negative `size`. Any distance at or beyond `size` counts as the
        // fastest.
        var faster = Math.Min(1, distance / Math.Max(1e-6, size));
        var target = 1 - faster;
        // Both the target and the easing scale with speed, so a slow pen barely changes its
        // pressure. Example: previous 0.5 with faster 0.4 gives target 0.6 and a result of 0.5 +
        // 0.1 × 0.4 × 0.275 = 0.511.
        return (float)Math.Clamp(previous + (target - previous) * faster * 0.275, 0, 1);
    }

    // The feather factor along a stroke of the given length: ends tapered by the element's
    // taper distance, eased in and out so they meet the body smoothly.
    public static double Taper(double along, double total, double taper)
    {
        if (taper <= 0) return 1;
        // u is the distance to the nearer end in taper units, clamped to [0, 1]. The smoothstep
        // curve then puts the ends at a factor of 0.2 and the body at 1.
        var u = Math.Clamp(Math.Min(along, total - along) / taper, 0, 1);
        var smooth = u * u * (3 - 2 * u);
        return 0.2 + 0.8 * smooth;
    }

    // The visible extent of the board, which the image saves: the ink, padded.
    public static Box BoardFrame(ShotScene scene)
    {
        Box? union = null;
        foreach (var e in scene.Elements)
        {
            // Hidden elements are not drawn, so they don't reach the frame.
            if (e.Hidden) continue;
            var b = PaintBounds(e);
            union = union is { } u ? u.Union(b) : b;
        }
        // A board with no drawn element, empty or all hidden, still exports a 64×64 frame at the
        // origin.
        if (union is not { } ink) return new Box(0, 0, 64, 64);
        // Pads the union of the ink by 32 on every side.
        var box = ink.Inflate(32);
        // Out to whole pixels: the padding already decides what is kept, and the element
        // boxes carry float noise that would otherwise land as blank edge pixels.
        var left = Math.Floor(box.X);
        var top = Math.Floor(box.Y);
        return new Box(left, top,
            Math.Max(1, Math.Ceiling(box.Right) - left), Math.Max(1, Math.Ceiling(box.Bottom) - top));
    }

    public static Box ImageCrop(ShotElement e, ShotImageFile file) =>
        e.Crop ?? new Box(0, 0, file.Width, file.Height);

    public static ShotElement CropImage(ShotElement e, ShotImageFile file, Box crop)
    {
        var old = ImageCrop(e, file);
        // The new crop is kept inside the file and at least one pixel wide and high, even when the
        // requested crop is empty or inverted.
        var left = Math.Clamp(crop.X, 0, file.Width - 1);
        var top = Math.Clamp(crop.Y, 0, file.Height - 1);
        var right = Math.Clamp(crop.Right, left + 1, file.Width);
        var bottom = Math.Clamp(crop.Bottom, top + 1, file.Height);
        var next = new Box(left, top, right - left, bottom - top);
        // Element units per source pixel of the old crop. A zero-size old crop falls back to 1 so
        // the mapping doesn't divide by zero.
        var fitX = old.Width > 0 ? e.Width / old.Width : 1;
        var fitY = old.Height > 0 ? e.Height / old.Height : 1;

        var box = new Box(
            e.X + (next.X - old.X) * fitX,
            e.Y + (next.Y - old.Y) * fitY,
            next.Width * fitX,
            next.Height * fitY);
        // The box above is built in the unrotated frame. Its centre is swept about the old centre
        // so the kept pixels stay where they were on screen.
        if (e.Angle != 0)
        {
            var center = Bounds(e).Center;
            var delta = box.Center.Rotate(center, e.Angle) - box.Center;
            box = box with { X = box.X + delta.X, Y = box.Y + delta.Y };
        }

        // A crop that covers the whole file is stored as no crop.
        var full = next.X == 0 && next.Y == 0 && next.Width == file.Width && next.Height == file.Height;
        // Mask points are fractions of the crop. They are re-expressed against the new crop so the
        // mask stays on the same pixels.
        var mask = e.Mask?.Select(ring => ring.Select(p => new Vec2(
            (old.X + p.X * old.Width - next.X) / next.Width,
            (old.Y + p.Y * old.Height - next.Y) / next.Height)).ToArray()).ToArray();
        return (e with
        {
            X = box.X,
            Y = box.Y,
            Width = box.Width,
            Height = box.Height,
            Crop = full ? null : next,
            Mask = mask,
        }).Touched();
    }

    public static Box ImageBox(ShotImageFile file, Vec2 center,
        double maxWidth = double.MaxValue, double maxHeight = double.MaxValue)
    {
        // Images only shrink to fit and never upscale. The smaller ratio keeps the aspect.
        var scale = Math.Min(1, Math.Min(maxWidth / file.Width, maxHeight / file.Height));
        var width = file.Width * scale;
        var height = file.Height * scale;
        return new Box(center.X - width / 2, center.Y - height / 2, width, height);
    }

    public static bool HasHeads(ShotElement e) =>
        e.Kind == ShotKind.Arrow || (e.Kind == ShotKind.Line && (e.Style.StartHead != ShotArrowhead.None || e.Style.EndHead != ShotArrowhead.None));

    // How far a head sticks out along the tip segment, at most half the line's length.
    public static double ArrowHeadLength(ShotElement e)
    {
        var length = 0.0;
        for (var i = 1; i < e.Points.Length; i++)
            length += (e.Points[i] - e.Points[i - 1]).Length;
        // Example: width 2 on a 20-unit line gives min(18, 10) = 10. Short lines clamp so that
        // both heads fit.
        return Math.Min(e.Style.StrokeWidth * 4 + 10, length / 2);
    }

    // The common rectangle around a set of elements, each counted through its own rotation — one shared frame for a selection.
    public static Box CommonBounds(IEnumerable<ShotElement> elements)
    {
        Box? union = null;
        foreach (var e in elements)
        {
            var rotated = RotatedBounds(e);
            union = union is { } u ? u.Union(rotated) : rotated;
        }
        // No elements gives a default box.
        return union ?? default;
    }

    public static bool Hit(ShotElement e, Vec2 point, double slack, bool selected = false)
    {
        var box = Bounds(e);
        // Hit testing runs in the element's unrotated frame.
        var p = point.Rotate(box.Center, -e.Angle);
        var tolerance = Math.Max(e.Style.StrokeWidth / 2 + 0.1, slack);
        // An element already selected is hit anywhere inside its box.
        if (selected && box.Inflate(tolerance).Contains(p)) return true;
        // A highlighter's hit area grows by half its ribbon's width.
        var strokeReach = tolerance + (e.Kind == ShotKind.Highlighter ? e.Style.StrokeWidth / 2 : 0);
        // A cheap reject before the per-kind tests. Arrow heads extend past the box, so the reject
        // box grows by the head length.
        if (!box.Inflate(strokeReach + (HasHeads(e) ? ArrowHeadLength(e) : 0)).Contains(p)) return false;
        switch (e.Kind)
        {
            case ShotKind.Text or ShotKind.Mosaic or ShotKind.Step or ShotKind.Image:
                return box.Inflate(tolerance).Contains(p);
            case ShotKind.Rectangle:
                if (!e.Style.Filled) return DistanceToRect(p, box) <= tolerance;
                return box.Inflate(tolerance).Contains(p);
            case ShotKind.Diamond:
                var diamond = Diamond(box);
                if (e.Style.Filled && InsideDiamond(p, box)) return true;
                return DistanceToPolygon(p, diamond, closed: true) <= tolerance;
            case ShotKind.Ellipse:
                if (e.Style.Filled && InsideEllipse(p, box)) return true;
                return DistanceToEllipse(p, box) <= tolerance;
            default:
                var points = StrokePoints(e, rotated: false);
                if (DistanceToPolygon(p, points, closed: false) <= strokeReach) return true;
                // Only a closed, filled freehand or line shape counts its interior as hit.
                return e.Style.Filled && IsClosed(e) && InsidePolygon(p, points);
        }
    }

    // Top-most element under `point`, skipping locked, hidden and contained ones, or null.
    // An element already selected is checked last, by its box alone, so a repeat click a pixel off its outline doesn't land on whatever lies behind it.
    public static ShotElement? HitTop(ShotScene scene, Vec2 point, double slack, IReadOnlySet<string>? selected = null)
    {
        var all = scene.Elements;
        for (var i = all.Length - 1; i >= 0; i--)
            if (!all[i].Locked && !all[i].Hidden && all[i].ContainerId == null && Hit(all[i], point, slack)) return all[i];
        // The selected pass runs only when nothing was hit normally. It ignores ContainerId, so it
        // can still reach a selected contained element.
        if (selected == null || selected.Count == 0) return null;
        for (var i = all.Length - 1; i >= 0; i--)
        {
            if (all[i].Locked || all[i].Hidden || !selected.Contains(all[i].Id)) continue;
            if (Hit(all[i], point, slack, selected: true)) return all[i];
        }
        return null;
    }

    public static Vec2[] WorldPoints(ShotElement e, bool rotated = true)
    {
        var origin = new Vec2(e.X, e.Y);
        var points = e.Points.Select(p => p + origin).ToArray();
        if (!rotated || e.Angle == 0) return points;
        // Rotation is about the centre of Bounds, which for a linear element is the box around its
        // points.
        var center = Bounds(e).Center;
        return points.Select(p => p.Rotate(center, e.Angle)).ToArray();
    }

    // A closed ring is said to be complete once its last point is back where it started, within a hair.
    public static bool IsClosed(ShotElement e) =>
        e.IsLinear && e.Points.Length >= 3 && (e.Points[^1] - e.Points[0]).Length <= Math.Max(1, e.Style.StrokeWidth);

    public static Vec2[][]? MaskRings(ShotElement e, bool rotated = true)
    {
        if (e.Mask == null) return null;
        var center = Bounds(e).Center;
        var box = MaskBox(e);
        return e.Mask.Select(ring => ring.Select(p =>
        {
            var point = new Vec2(box.X + p.X * box.Width, box.Y + p.Y * box.Height);
            return rotated ? point.Rotate(center, e.Angle) : point;
        }).ToArray()).ToArray();
    }

    public static Box MaskBox(ShotElement e)
    {
        var box = Bounds(e);
        // Guards against a zero-size box, so masks on flat elements still map to a point instead
        // of collapsing.
        return box with { Width = Math.Max(box.Width, 1), Height = Math.Max(box.Height, 1) };
    }

    public static Vec2[] Diamond(Box box) =>
    [
        new(box.Center.X, box.Y),
        new(box.Right, box.Center.Y),
        new(box.Center.X, box.Bottom),
        new(box.X, box.Center.Y),
    ];

    static double DistanceToRect(Vec2 p, Box box)
    {
        // Inside the box, the distance is measured to the nearest edge, so only a band along the
        // outline of an unfilled rectangle is hit.
        if (box.Contains(p)) return Math.Min(Math.Min(p.X - box.X, box.Right - p.X), Math.Min(p.Y - box.Y, box.Bottom - p.Y));
        var dx = Math.Max(Math.Max(box.X - p.X, 0), p.X - box.Right);
        var dy = Math.Max(Math.Max(box.Y - p.Y, 0), p.Y - box.Bottom);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // Whether a point is on the diamond's filled side — the rhombus |x|/(w/2) + |y|/(h/2) <= 1 about its centre.
    static bool InsideDiamond(Vec2 p, Box box)
    {
        if (box.Width <= 0 || box.Height <= 0) return false;
        var center = box.Center;
        return Math.Abs(p.X - center.X) / (box.Width / 2) + Math.Abs(p.Y - center.Y) / (box.Height / 2) <= 1;
    }

    static bool InsideEllipse(Vec2 p, Box box)
    {
        var rx = box.Width / 2;
        var ry = box.Height / 2;
        if (rx <= 0 || ry <= 0) return false;
        var center = box.Center;
        var (x, y) = ((p.X - center.X) / rx, (p.Y - center.Y) / ry);
        return x * x + y * y <= 1;
    }

    static double DistanceToEllipse(Vec2 p, Box box)
    {
        var rx = box.Width / 2;
        var ry = box.Height / 2;
        var center = box.Center;
        // A flat ellipse is just its own diameter, and the curve test below divides by the 0 half-width there.
        if (rx < 0.5 || ry < 0.5) return Vec2.DistanceToSegment(p, new Vec2(box.X, box.Y), new Vec2(box.Right, box.Bottom));
        var dx = p.X - center.X;
        var dy = p.Y - center.Y;
        // A first-order estimate, the implicit value divided by its gradient. It is accurate near
        // the curve and approximate far from it.
        var f = dx * dx / (rx * rx) + dy * dy / (ry * ry) - 1;
        var gx = 2 * dx / (rx * rx);
        var gy = 2 * dy / (ry * ry);
        var len = Math.Sqrt(gx * gx + gy * gy);
        // At the exact centre the gradient vanishes. The nearer semi-axis is used there.
        if (len < 1e-9) return Math.Min(rx, ry);
        return Math.Abs(f) / len;
    }

    static double DistanceToPolygon(Vec2 p, IReadOnlyList<Vec2> points, bool closed)
    {
        var best = double.MaxValue;
        for (var i = 1; i < points.Count; i++)
            best = Math.Min(best, Vec2.DistanceToSegment(p, points[i - 1], points[i]));
        if (closed && points.Count > 2)
            best = Math.Min(best, Vec2.DistanceToSegment(p, points[^1], points[0]));
        // A single tap is a dot, not a segment: the distance to the one point is what it is.
        return points.Count == 1 ? (p - points[0]).Length : best;
    }

    // An even-odd ray cast, with the closing edge from the last point back to the first.
    static bool InsidePolygon(Vec2 p, IReadOnlyList<Vec2> points)
    {
        var inside = false;
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
            var a = points[i];
            var b = points[j];
            // The left-hand test runs only when the edge straddles p.Y, so b.Y - a.Y is never zero
            // in the division.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    // Numbers the steps in z-order: `result[id]` is the display number for the step with that `id`.
    // Each step counts on from the one before, unless it has its own start number, which the following steps then count on from.
    public static Dictionary<string, int> StepNumbers(ShotScene scene)
    {
        var result = new Dictionary<string, int>();
        var counter = 0;
        foreach (var e in scene.Elements)
        {
            if (e.Kind != ShotKind.Step)
                continue;
            // A step's own start number resets the count even when it is lower than before, so
            // numbers can repeat.
            counter = e.StepStart ?? (counter + 1);
            result[e.Id] = counter;
        }
        return result;
    }

    /// <summary>
    /// Yields 0 for an id that isn't a step in the scene.
    /// </summary>
    public static int StepNumber(ShotScene scene, string id) => StepNumbers(scene).GetValueOrDefault(id);

    // The number the step with `id` gets by counting on from the steps below it, or, when there is no such step, the number a new step on top would get.
    public static int AutoStepNumber(ShotScene scene, string id)
    {
        var counter = 0;
        foreach (var e in scene.Elements)
        {
            if (e.Kind != ShotKind.Step)
                continue;
            // The step's own StepStart is ignored here, so this is the number it would get without
            // an override.
            if (e.Id == id) return counter + 1;
            counter = e.StepStart ?? (counter + 1);
        }
        return counter + 1;
    }

    public static ShotElement Move(ShotElement e, Vec2 by) =>
        (e with { X = e.X + by.X, Y = e.Y + by.Y }).Touched();

    public static ShotElement Normalize(ShotElement e)
    {
        if (!e.IsLinear || e.Points.IsDefaultOrEmpty) return e;
        var first = e.Points[0];
        // The first point becomes the local origin at (0, 0), and X/Y absorb the offset so the
        // world positions don't change. Width and Height come from the points' extent.
        var points = first == Vec2.Zero ? e.Points : [.. e.Points.Select(p => p - first)];
        var box = Box.Around(points);
        return e with { X = e.X + first.X, Y = e.Y + first.Y, Points = points, Width = box.Width, Height = box.Height };
    }

    public static ShotElement FitTo(ShotElement e, Box from, Box to, bool flipX = false, bool flipY = false)
    {
        // A degenerate source side leaves that axis unscaled instead of dividing by zero.
        var sx = from.Width > 1e-9 ? to.Width / from.Width : 1;
        var sy = from.Height > 1e-9 ? to.Height / from.Height : 1;
        if (e.IsLinear)
        {
            // Points are mapped in world space and then renormalized, so flips can reorder which
            // point ends up left or top.
            var points = e.Points.Select(p => p + new Vec2(e.X, e.Y)).ToList();
            var global = points.Select(p =>
            {
                var x = (p.X - from.X) * sx;
                var y = (p.Y - from.Y) * sy;
                return new Vec2(to.X + (flipX ? to.Width - x : x), to.Y + (flipY ? to.Height - y : y));
            }).ToList();
            var start = global[0];
            var mask = e.Mask?.Select(ring => ring.Select(p => new Vec2(
                flipX ? 1 - p.X : p.X,
                flipY ? 1 - p.Y : p.Y)).ToArray()).ToArray();
            var updated = e with { X = start.X, Y = start.Y, Points = global.Select(p => p - start).ToImmutableArray(), Mask = mask };
            return Normalize(updated).Touched();
        }
        var result = e with { X = to.X, Y = to.Y, Width = to.Width, Height = to.Height };
        if (e.Kind is ShotKind.Text or ShotKind.Step && from.Height > 1e-9)
            result = result with { FontSize = Math.Clamp(e.FontSize * to.Height / from.Height, 1, 10000) };
        return result.Touched();
    }

    // The new resting box of an element being resized by dragging one of its eight handles. The returned bools are whether the box's left or top edges got past its own right or bottom edge, so the next frame can tell a flip from staying put.
    public static (Box Box, bool FlipX, bool FlipY) Resize(Box box, double angle, ShotHandle handle, Vec2 pointer, bool keepAspect, bool fromCenter)
    {
        var center = box.Center;
        var p = pointer.Rotate(center, -angle); // The rest frame, where the box's own edges are axis-aligned again.
        var moveLeft = handle is ShotHandle.Left or ShotHandle.TopLeft or ShotHandle.BottomLeft;
        var moveRight = handle is ShotHandle.Right or ShotHandle.TopRight or ShotHandle.BottomRight;
        var moveTop = handle is ShotHandle.Top or ShotHandle.TopLeft or ShotHandle.TopRight;
        var moveBottom = handle is ShotHandle.Bottom or ShotHandle.BottomLeft or ShotHandle.BottomRight;
        var left = box.X;
        var right = box.Right;
        var top = box.Y;
        var bottom = box.Bottom;
        if (moveLeft) left = p.X;
        if (moveRight) right = p.X;
        if (moveTop) top = p.Y;
        if (moveBottom) bottom = p.Y;
        if (fromCenter) // The dragged edge mirrors about the centre instead of the opposite edge staying put, so the box grows from its middle out instead.
        {
            if (moveLeft) right = 2 * center.X - left;
            if (moveRight) left = 2 * center.X - right;
            if (moveTop) bottom = 2 * center.Y - top;
            if (moveBottom) top = 2 * center.Y - bottom;
        }
        if (keepAspect && box.Width > 1e-9 && box.Height > 1e-9)
        {
            var width = right - left;
            var height = bottom - top;
            var horizontal = moveLeft || moveRight;
            var vertical = moveTop || moveBottom;
            var ratio = (horizontal, vertical) switch
            {
                (true, true) => Math.Max(Math.Abs(width) / box.Width, Math.Abs(height) / box.Height),
                (true, false) => Math.Abs(width) / box.Width,
                _ => Math.Abs(height) / box.Height,
            };
            var newWidth = box.Width * ratio;
            var newHeight = box.Height * ratio;
            // Keeps the drag's direction, so crossing the opposite edge still flips while the
            // aspect holds.
            var signX = width < 0 ? -1 : 1;
            var signY = height < 0 ? -1 : 1;
            if (horizontal && vertical)
            {
                if (fromCenter)
                {
                    left = center.X - signX * newWidth / 2;
                    right = center.X + signX * newWidth / 2;
                    top = center.Y - signY * newHeight / 2;
                    bottom = center.Y + signY * newHeight / 2;
                }
                else
                {
                    if (moveLeft) left = right - signX * newWidth; else right = left + signX * newWidth;
                    if (moveTop) top = bottom - signY * newHeight; else bottom = top + signY * newHeight;
                }
            }
            else if (horizontal) // Side handle: widen/narrow from a fixed middle.
            {
                top = center.Y - newHeight / 2;
                bottom = center.Y + newHeight / 2;
            }
            else
            {
                left = center.X - newWidth / 2;
                right = center.X + newWidth / 2;
            }
        }
        var flipX = right < left;
        var flipY = bottom < top;
        var resting = Box.FromPoints(new Vec2(left, top), new Vec2(right, bottom));
        // Without rotation, or when resizing from the centre, the resting box is already in place
        // because the centre doesn't move.
        if (angle == 0 || fromCenter) return (resting, flipX, flipY);
        // Back into the world frame: the corner that stays put is the opposite one, or the middle of the opposite edge for the plain side handles.
        var pivot = new Vec2(
            moveLeft ? box.Right : moveRight ? box.X : center.X,
            moveTop ? box.Bottom : moveBottom ? box.Y : center.Y);
        var anchor = new Vec2(
            moveLeft ? (flipX ? resting.X : resting.Right) :
                moveRight ? (flipX ? resting.Right : resting.X) : resting.Center.X,
            moveTop ? (flipY ? resting.Y : resting.Bottom) :
                moveBottom ? (flipY ? resting.Bottom : resting.Y) : resting.Center.Y);
        var rotatedPivot = pivot.Rotate(center, angle);
        var rotatedAnchor = anchor.Rotate(resting.Center, angle);
        // Shifts the resting box so the fixed pivot stays at its world position under rotation.
        // Otherwise, resizing a rotated box would drift.
        var delta = rotatedPivot - rotatedAnchor;
        return (resting with { X = resting.X + delta.X, Y = resting.Y + delta.Y }, flipX, flipY);
    }

    // Fits an element into a group being resized from `from` to `to`: its box is mapped through the group's rectangles.
    // A rotated text or step keeps its aspect instead, scaled by the group's smaller ratio about its mapped centre, so the glyphs stay legible.
    public static ShotElement FitInGroup(ShotElement e, Box from, Box to, bool flipX, bool flipY)
    {
        var sx = from.Width > 1e-9 ? to.Width / from.Width : 1;
        var sy = from.Height > 1e-9 ? to.Height / from.Height : 1;
        Vec2 Map(Vec2 p)
        {
            var x = (p.X - from.X) * sx;
            var y = (p.Y - from.Y) * sy;
            return new Vec2(to.X + (flipX ? to.Width - x : x), to.Y + (flipY ? to.Height - y : y));
        }
        var b = Bounds(e);
        if (e.Angle == 0 || e.Kind is not (ShotKind.Text or ShotKind.Step))
            return FitTo(e, b, Box.FromPoints(Map(b.TopLeft), Map(b.BottomRight)), flipX, flipY);
        // Absolute values make a flipped group still scale the text by its size and never mirror
        // it.
        var ratio = Math.Min(Math.Abs(sx), Math.Abs(sy));
        var center = Map(b.Center);
        var fit = new Box(center.X - b.Width * ratio / 2, center.Y - b.Height * ratio / 2, b.Width * ratio, b.Height * ratio);
        return FitTo(e, b, fit);
    }

    // The turn to add while the pointer moves from `from` to `to` around `center`, with the angle at the drag's start kept, and `snap` rounds the total to the 15° grid.
    public static double RotationDelta(Vec2 center, Vec2 from, Vec2 to, double startAngle, bool snap)
    {
        var delta = Math.Atan2(to.Y - center.Y, to.X - center.X) - Math.Atan2(from.Y - center.Y, from.X - center.X);
        if (!snap) return delta;
        var step = Math.PI / 12;
        // Snaps the resulting total angle, not the delta, so a start off the grid lands on the
        // grid. One step is π/12, which is 15°.
        return Math.Round((startAngle + delta) / step) * step - startAngle;
    }

    // The element turned `delta` about `pivot`: its box's centre swept around the pivot, and its angle kept within [0, τ).
    public static ShotElement Rotate(ShotElement e, Vec2 pivot, double delta)
    {
        var box = Bounds(e);
        var center = box.Center;
        var sweep = center.Rotate(pivot, delta) - center;
        // C# % keeps the dividend's sign, so negative results are wrapped up into [0, 2π).
        var angle = (e.Angle + delta) % (2 * Math.PI);
        if (angle < 0) angle += 2 * Math.PI;
        return (e with { X = e.X + sweep.X, Y = e.Y + sweep.Y, Angle = angle }).Touched();
    }

    // Snap `to` to the nearest 15 degree ray out of `from`, keeping its own drag length, for the shift-constrained tools.
    public static Vec2 SnapAngle(Vec2 from, Vec2 to)
    {
        var delta = to - from;
        var step = Math.PI / 12;
        var angle = Math.Round(Math.Atan2(delta.Y, delta.X) / step) * step;
        return from + new Vec2(Math.Cos(angle), Math.Sin(angle)) * delta.Length;
    }

    // An exact square — or, for an ellipse, circle — sized by whichever side the pointer moved further along, on the sign its own delta already has (or +, at a perfect zero).
    public static Vec2 SnapSquare(Vec2 from, Vec2 to)
    {
        var delta = to - from;
        var side = Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y));
        // Math.Sign(0) is 0, so a zero delta is treated as positive to keep the side from
        // collapsing.
        return from + new Vec2(Math.Sign(delta.X == 0 ? 1 : delta.X) * side, Math.Sign(delta.Y == 0 ? 1 : delta.Y) * side);
    }
}
