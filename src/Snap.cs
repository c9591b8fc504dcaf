/*
 * Snaps points that are being moved onto nearby alignment points and builds guide lines for
 * display. Targets collects candidate points once: the corners and center of the base, of the
 * scene crop and of each visible element's rotated bounds, plus the points of multi-point lines
 * and arrows and any extra points. SnapPoints then picks, separately for each axis, the smallest
 * offset within the distance. Guides draws lines through the targets that the moved points now
 * line up with. Targets is meant to be built before dragging and reused for each SnapBox,
 * SnapPoint or SnapPoints call.
 */
namespace EVRARO.Shot;

/// <summary>
/// 스냅 안내선 하나 — From 에서 To.
/// </summary>
public readonly record struct ShotSnapLine(Vec2 From, Vec2 To);

/// <summary>
/// 스냅 결과 — 옮길 거리, 축마다 붙었는지, 안내선과 표시할 점이다.
/// </summary>
public sealed record ShotSnapResult(
    Vec2 Offset,
    bool SnappedX,
    bool SnappedY,
    System.Collections.Immutable.ImmutableArray<ShotSnapLine> Lines,
    System.Collections.Immutable.ImmutableArray<Vec2> Points)
{
    /// <summary>
    /// 아무 데도 붙지 않았다는 결과이다.
    /// </summary>
    public static readonly ShotSnapResult None = new(Vec2.Zero, false, false, System.Collections.Immutable.ImmutableArray<ShotSnapLine>.Empty, System.Collections.Immutable.ImmutableArray<Vec2>.Empty);

    /// <summary>
    /// 둘 중 하나라도 스냅했는지다.
    /// </summary>
    public bool Snapped => SnappedX || SnappedY;
}

/// <summary>
/// 스냅할 수 있는 점들이다.
/// </summary>
public sealed class ShotSnapTargets
{
    /// <summary>
    /// Holds the point list exactly as given; the snapping calls only read it.
    /// </summary>
    public ShotSnapTargets(System.Collections.Immutable.ImmutableArray<Vec2> points) { Points = points; }

    public System.Collections.Immutable.ImmutableArray<Vec2> Points { get; }
}

/// <summary>
/// 옮기는 점을 가까운 모서리 · 중앙에 붙이고 안내선을 만든다.
/// </summary>
public static class ShotSnap
{
    /// <summary>
    /// 화면에서 스냅이 걸리는 거리이다.
    /// </summary>
    public const double ScreenDistance = 8;

    public static ShotSnapTargets Targets(ShotScene scene, IReadOnlySet<string> exclude, Box? view = null, IEnumerable<Vec2>? extra = null)
    {
        var points = System.Collections.Immutable.ImmutableArray.CreateBuilder<Vec2>();
        if (scene.BaseWidth > 0 && scene.BaseHeight > 0)
        {
            AddBox(points, new Box(0, 0, scene.BaseWidth, scene.BaseHeight));
        }
        if (scene.Crop is { } frame)
        {
            AddBox(points, frame);
        }

        foreach (var element in scene.Elements)
        {
            // Skips the excluded ids and any element attached to a container, so neither can be
            // snapped onto.
            if (exclude.Contains(element.Id) || element.ContainerId is not null)
            {
                continue;
            }
            var box = ShotGeometry.RotatedBounds(element);
            // When a view is given, elements whose rotated bounds do not intersect it add no
            // targets.
            if (view is { } visible && !visible.Intersects(box))
            {
                continue;
            }
            AddBox(points, box);
            // Only lines and arrows with more than two points add their individual points, on top
            // of the box points.
            if (element.Kind is ShotKind.Line or ShotKind.Arrow && element.Points.Length > 2)
            {
                points.AddRange(ShotGeometry.WorldPoints(element, true));
            }
        }
        if (extra is not null)
        {
            points.AddRange(extra);
        }

        return new ShotSnapTargets(points.ToImmutable());
    }

    private static void AddBox(System.Collections.Immutable.ImmutableArray<Vec2>.Builder points, Box box)
    {
        points.AddRange(box.Corners());
        points.Add(box.Center);
    }

    /// <summary>
    /// 상자의 모서리와 중앙을 스냅한다.
    /// </summary>
    public static ShotSnapResult SnapBox(ShotSnapTargets targets, Box box, double distance, bool snapX = true, bool snapY = true)
    {
        return SnapPoints(targets, [.. box.Corners(), box.Center], distance, snapX, snapY);
    }

    /// <summary>
    /// 점 하나를 스냅한다.
    /// </summary>
    public static ShotSnapResult SnapPoint(ShotSnapTargets targets, Vec2 point, double distance, bool snapX = true, bool snapY = true)
    {
        return SnapPoints(targets, [point], distance, snapX, snapY);
    }

    /// <summary>
    /// 점들을 축마다 가장 가까운 대상에 붙인다.
    /// </summary>
    public static ShotSnapResult SnapPoints(ShotSnapTargets targets, IReadOnlyList<Vec2> moving, double distance, bool snapX = true, bool snapY = true)
    {
        // "!(distance > 0)" also rejects a NaN distance.
        if (moving.Count == 0 || targets.Points.IsEmpty || !(distance > 0))
        {
            return ShotSnapResult.None;
        }
        double? offsetX = null;
        double? offsetY = null;
        // Every moving point is tried against every target, once per axis. For example, with
        // distance 8, a point at x=10 and targets at x=14 and x=7 give d=4 and then d=-3, so
        // offsetX becomes -3. On equal distances, the strict < keeps the first match found.
        foreach (var move in moving)
        {
            foreach (var t in targets.Points)
            {
                if (snapX)
                {
                    var d = t.X - move.X;
                    if (Math.Abs(d) <= distance && (offsetX is not { } cx || Math.Abs(d) < Math.Abs(cx)))
                    {
                        offsetX = d;
                    }
                }
                if (snapY)
                {
                    var d = t.Y - move.Y;
                    if (Math.Abs(d) <= distance && (offsetY is not { } cy || Math.Abs(d) < Math.Abs(cy)))
                    {
                        offsetY = d;
                    }
                }
            }
        }
        if (offsetX is null && offsetY is null)
        {
            return ShotSnapResult.None;
        }

        // An axis that did not snap gets offset 0, so the points do not move along it.
        var offset = new Vec2(offsetX ?? 0, offsetY ?? 0);
        var moved = moving.Select(m => m + offset).ToList();
        // Guide matching needs near equality after the move: with distance 8 the tolerance is
        // 0.008.
        var tolerance = distance * 0.001;
        var lines = System.Collections.Immutable.ImmutableArray.CreateBuilder<ShotSnapLine>();
        var marks = new List<Vec2>();
        if (offsetX is not null) { Guides(moved, targets.Points, tolerance, vertical: true, lines, marks); }
        if (offsetY is not null) { Guides(moved, targets.Points, tolerance, vertical: false, lines, marks); }
        // Distinct drops repeated mark points, since several moved points can project onto the
        // same spot.
        return new ShotSnapResult(offset, offsetX is not null, offsetY is not null, lines.ToImmutable(), [.. marks.Distinct()]);
    }

    /// <summary>
    /// 옮긴 점과 같은 줄에 있는 대상을 이어 안내선을 만든다.
    /// </summary>
    private static void Guides(List<Vec2> moved, System.Collections.Immutable.ImmutableArray<Vec2> targets, double tolerance, bool vertical, System.Collections.Immutable.ImmutableArray<ShotSnapLine>.Builder lines, List<Vec2> marks)
    {
        // Line positions already drawn, so moved points that share a line produce one guide
        // instead of several.
        var used = new List<double>();
        foreach (var m in moved)
        {
            var at = Coordinate(m, vertical);
            if (used.Any(u => Math.Abs(u - at) <= tolerance))
            {
                continue;
            }
            var matched = targets.Where(t => Math.Abs(Coordinate(t, vertical) - at) <= tolerance).ToList();
            if (matched.Count == 0)
            {
                continue;
            }
            used.Add(at);
            // Adds the moved points on the same line, so the guide spans both the targets and the
            // moving shape.
            matched.AddRange(moved.Where(p => Math.Abs(Coordinate(p, vertical) - at) <= tolerance));
            var from = matched.Min(p => Along(p, vertical));
            var to = matched.Max(p => Along(p, vertical));
            // When vertical is true the shared value is X, so the guide runs up and down from the
            // lowest to the highest Y.
            lines.Add(vertical
                ? new ShotSnapLine(new Vec2(at, from), new Vec2(at, to))
                : new ShotSnapLine(new Vec2(from, at), new Vec2(to, at)));
            marks.AddRange(matched.Select(p => vertical ? new Vec2(at, p.Y) : new Vec2(p.X, at)));
        }
    }

    /// <summary>
    /// Returns the value that must match for points to share a guide: X for a vertical guide, Y for
    /// a horizontal one.
    /// </summary>
    internal static double Coordinate(Vec2 p, bool vertical) => vertical ? p.X : p.Y;

    /// <summary>
    /// Returns the other coordinate, along which the guide stretches.
    /// </summary>
    internal static double Along(Vec2 p, bool vertical) => vertical ? p.Y : p.X;
}
