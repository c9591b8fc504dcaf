/*
 * Checks the shape geometry helpers through small worked cases: moving, inserting and removing
 * line points, hit testing by outline, fill and turn, resizing by handle, rotating, angle
 * snapping, step numbering and snapping a moving box to other shapes. Each test builds elements
 * with Make, runs one ShotGeometry, ShotPoints, ShotEdits or ShotSnap call, and compares world
 * points through Near, so the results are checked in world coordinates rather than in the
 * element's stored local points.
 */
using Xunit;

namespace EVRARO.Shot.Tests;

public class GeometryTests
{
    /// <summary>
    /// An open three-point line; Closed repeats its first point at the end, which is what makes it
    /// a shut loop.
    /// </summary>
    static readonly ShotElement Open = Make.Line("l", new(10, 10), new(20, 10), new(20, 20));
    static readonly ShotElement Closed = Make.Line("l", new(10, 10), new(30, 10), new(30, 30), new(10, 10));

    /// <summary>
    /// Compares point lists by count and then pairwise within 1e-6, so rounding from rotation and
    /// centring does not fail a test.
    /// </summary>
    static void Near(IEnumerable<Vec2> expected, IEnumerable<Vec2> actual)
    {
        Assert.Equal(expected.Count(), actual.Count());
        foreach (var (e, a) in expected.Zip(actual)) Assert.True((e - a).Length < 1e-6, $"{e} ≠ {a}");
    }

    static Vec2[] World(ShotElement e) => ShotGeometry.WorldPoints(e);

    [Fact]
    public void MovingPointsKeepsAClosedLineShut()
    {
        // Moving point 0 to world (0,0) leaves the other two world points exactly where they were.
        Near([new(0, 0), new(20, 10), new(20, 20)], World(ShotPoints.MovePoint(Open, 0, new(0, 0))));
        // Head and tail given together still move once.
        Near([new(0, 0), new(30, 10), new(30, 30), new(0, 0)], World(ShotPoints.MovePoints(Closed, [0, 3], new(-10, -10))));
        // Index 9 does not exist and is ignored, so only point 2 moves by (5,0), from (30,30) to
        // (35,30).
        Near([new(10, 10), new(30, 10), new(35, 30), new(10, 10)], World(ShotPoints.MovePoints(Closed, [2, 9], new(5, 0))));
    }

    [Fact]
    public void MovingAPointOfATurnedLineLeavesTheOthersWhereTheyShow()
    {
        // With a turn of 60 degrees, moving one point can change the bounding box, and with it the
        // centre the turn is about; the other points must still show at the same world places.
        var turned = Open with { Angle = Math.PI / 3 };
        var before = World(turned);
        var moved = World(ShotPoints.MovePoint(turned, 2, new(40, 0)));
        Near([before[0], before[1], new(40, 0)], moved);
    }

    [Fact]
    public void InsertPutsAPointOnASegment()
    {
        // Inserting on segment 1, from (20,10) to (20,20), with no point given puts its midpoint
        // (20,15) at index 2.
        var (mid, at) = ShotPoints.InsertPoint(Open, 1);
        Assert.Equal(2, at);
        Near([new(10, 10), new(20, 10), new(20, 15), new(20, 20)], World(mid));
        // With a point given, that point is used as is: (15,5) goes in at index 1 on segment 0.
        Near([new(10, 10), new(15, 5), new(20, 10), new(20, 20)], World(ShotPoints.InsertPoint(Open, 0, new Vec2(15, 5)).Element));
        // A three-point line has only segments 0 and 1, so segment 2 gives back the same element
        // and index -1.
        Assert.Equal((Open, -1), ShotPoints.InsertPoint(Open, 2));
    }

    [Fact]
    public void RemoveLeavesAtLeastTwoPoints()
    {
        Near([new(10, 10), new(20, 20)], World(ShotPoints.RemovePoints(Open, [1])));
        // Asking to remove every point still keeps the first two, so a line never drops below two
        // points.
        Near([new(10, 10), new(20, 10)], World(ShotPoints.RemovePoints(Open, [0, 1, 2])));
        var two = Make.Line("l", new(0, 0), new(5, 5));
        // A line already at two points comes back as the same instance.
        Assert.Same(two, ShotPoints.RemovePoints(two, [0]));
    }

    [Theory]
    [InlineData(ShotKind.Rectangle, false, 0, 50, 50, false)]
    [InlineData(ShotKind.Rectangle, false, 0, 1, 50, true)]
    [InlineData(ShotKind.Rectangle, true, 0, 50, 50, true)]
    [InlineData(ShotKind.Rectangle, true, 90, 50, -20, true)]
    [InlineData(ShotKind.Ellipse, true, 0, 5, 5, false)]
    [InlineData(ShotKind.Ellipse, false, 0, 50, 1, true)]
    [InlineData(ShotKind.Diamond, false, 0, 25, 25, true)]
    [InlineData(ShotKind.Diamond, true, 0, 10, 10, false)]
    [InlineData(ShotKind.Line, false, 0, 50, 51, true)]
    [InlineData(ShotKind.Line, false, 0, 50, 60, false)]
    [InlineData(ShotKind.Highlighter, false, 0, -3, 0, true)]
    public void HitFollowsTheOutlineFillAndTurn(ShotKind kind, bool filled, double degrees, double x, double y, bool hit)
    {
        // Each case uses a 100 by 100 box from (0,0), or a line across its diagonal, and a hit
        // tolerance of 1. Worked cases: an unfilled rectangle misses at its centre but hits at
        // (1,50) on its left edge; an unfilled diamond hits at (25,25) because that lies on its
        // edge x + y = 50; the line hits at (50,51), about 0.71 from the diagonal, but misses at
        // (50,60), about 7.07 away. The highlighter hits at (-3,0), 3 units past its end, where
        // the tolerance alone would not reach.
        var e = kind is ShotKind.Line or ShotKind.Highlighter ? Make.Line("e", new(0, 0), new(100, 100)) with { Kind = kind }
            : Make.Rect("e", 0, 0, 100, 100) with { Kind = kind };
        e = e with { Angle = degrees * Math.PI / 180, Style = new() { Fill = filled ? new(0xFF000000) : default } };
        // Turned cases are made 20 high: turned 90 degrees about the centre (50,10), the box
        // covers x 40..60 and y -40..60, so (50,-20) falls inside.
        if (degrees != 0) e = e with { Height = 20 };
        Assert.Equal(hit, ShotGeometry.Hit(e, new(x, y), 1));
    }

    [Fact]
    public void HitTopSkipsLockedHiddenAndBoundOnes()
    {
        var filled = new ShotStyle { Fill = new(0xFF000000) };
        var scene = Make.Scene(Make.Rect("low", 0, 0, 20, 20) with { Style = filled }, Make.Rect("locked", 0, 0, 20, 20) with { Style = filled, Locked = true },
            Make.Text("label", "low"), Make.Rect("hidden", 0, 0, 20, 20) with { Style = filled, Hidden = true });
        // The hidden rectangle, the label bound to low and the locked rectangle all lie above low
        // at (5,5), and each is passed over, so low is the one found.
        Assert.Equal("low", ShotGeometry.HitTop(scene, new(5, 5), 1)?.Id);
        Assert.Null(ShotGeometry.HitTop(scene, new(50, 50), 1));
    }

    [Theory]
    [InlineData(ShotHandle.Right, -5, 5, false, false, 0, -5, 0, 5, 10, true, false)]
    [InlineData(ShotHandle.Top, 5, 20, false, false, 0, 0, 10, 10, 10, false, true)]
    [InlineData(ShotHandle.BottomRight, 20, 5, true, false, 0, 0, 0, 20, 20, false, false)]
    [InlineData(ShotHandle.Right, 20, 5, true, false, 0, 0, -5, 20, 20, false, false)]
    [InlineData(ShotHandle.Left, -5, 5, false, true, 0, -5, 0, 20, 10, false, false)]
    [InlineData(ShotHandle.Right, 5, 15, false, false, 90, -2.5, 2.5, 15, 10, false, false)]
    public void ResizeMovesTheDraggedEdgesAndFlipsPastTheOther(ShotHandle handle, double px, double py, bool keepAspect, bool fromCenter,
        double degrees, double x, double y, double w, double h, bool flipX, bool flipY)
    {
        // Each case drags one handle of a 10 by 10 box at the origin. Dragging Right to x = -5
        // crosses the left edge, so the box becomes x -5..0 with flipX set. With keepAspect,
        // dragging Right to x = 20 gives 20 by 20 centred on the old middle row, so y = -5. With
        // fromCenter, the far edge mirrors the dragged one, so Left at -5 yields x -5..15. Turned
        // 90 degrees, the point (5,15) sits 10 along the box's own x axis from the centre (5,5);
        // the right edge goes there, the left stays at -5, the new centre is (5,7.5), and the
        // unturned corner is (-2.5,2.5).
        var (box, fx, fy) = ShotGeometry.Resize(new Box(0, 0, 10, 10), degrees * Math.PI / 180, handle, new(px, py), keepAspect, fromCenter);
        Near([new(x, y), new(w, h)], [box.TopLeft, new(box.Width, box.Height)]);
        Assert.Equal((flipX, flipY), (fx, fy));
    }

    [Fact]
    public void RotateSweepsAboutThePivotAndKeepsTheAngleInOneTurn()
    {
        var turned = ShotGeometry.Rotate(Make.Rect("e"), Vec2.Zero, Math.PI / 2);
        Near([new(-10, 0)], [new(turned.X, turned.Y)]);
        Assert.Equal(Math.PI / 2, turned.Angle, 9);
        // A turn of -90 degrees is given back as 1.5 pi, so the stored angle stays within one turn
        // from 0.
        Assert.Equal(1.5 * Math.PI, ShotGeometry.Rotate(Make.Rect("e"), new(5, 5), -Math.PI / 2).Angle, 9);

        var to = new Vec2(Math.Cos(0.35), Math.Sin(0.35));
        // Dragging from (1,0) to a point at 0.35 radians about the origin gives a delta of 0.35
        // when not snapping.
        Assert.Equal(0.35, ShotGeometry.RotationDelta(Vec2.Zero, new(1, 0), to, 0, snap: false), 9);
        // Snapping rounds the angle the shape ends at, not the delta: 0.35 radians is about 20
        // degrees, which rounds to 15 degrees, pi/12.
        Assert.Equal(Math.PI / 12, ShotGeometry.RotationDelta(Vec2.Zero, new(1, 0), to, 0, snap: true), 9);
        // Starting from 0.1, the end angle 0.45 radians, about 25.8 degrees, rounds to 30 degrees,
        // so the delta returned is pi/6 - 0.1.
        Assert.Equal(Math.PI / 6 - 0.1, ShotGeometry.RotationDelta(Vec2.Zero, new(1, 0), to, 0.1, snap: true), 9);
    }

    [Theory]
    [InlineData(10, 1, 10.0499, 0)]
    [InlineData(10, 9, 9.5131, 9.5131)]
    public void SnapAngleKeepsTheLengthOnA15DegreeRay(double x, double y, double sx, double sy)
    {
        // The length of the offset is kept and only its direction snaps: (10,1) has length about
        // 10.0499 and an angle of about 5.7 degrees, so it lands on the 0 degree ray; (10,9) has
        // length about 13.4536 at about 42 degrees and lands on 45 degrees, each axis about
        // 9.5131.
        var snapped = ShotGeometry.SnapAngle(new(1, 1), new(1 + x, 1 + y));
        Assert.Equal((1 + sx, 1 + sy), (Math.Round(snapped.X, 4), Math.Round(snapped.Y, 4)));
    }

    [Fact]
    public void StepsCountOnFromTheirOwnStart()
    {
        ShotElement Step(string id, int? start = null) => new() { Id = id, Kind = ShotKind.Step, StepStart = start };
        var scene = Make.Scene(Step("s1"), Step("s2", 5), Make.Rect("r"), Step("s3"), Step("s4"));

        // Steps are numbered in scene order, skipping other kinds: s1 takes 1, s2 restarts at its
        // own start 5, and s3 and s4 go on to 6 and 7.
        Assert.Equal([("s1", 1), ("s2", 5), ("s3", 6), ("s4", 7)], ShotGeometry.StepNumbers(scene).Select(p => (p.Key, p.Value)));
        // AutoStepNumber gives the number an element would get without its own start: s2 would
        // follow s1 as 2, and an id not in the scene would come after the last step as 8.
        Assert.Equal((2, 8), (ShotGeometry.AutoStepNumber(scene, "s2"), ShotGeometry.AutoStepNumber(scene, "new")));
        Assert.Equal(3, ShotGeometry.StepNumbers(ShotEdits.SetStepStart(scene, "s1", 3))["s1"]);
        // Setting a start on an element that is not a step leaves the scene untouched and gives
        // back the same instance.
        Assert.Same(scene, ShotEdits.SetStepStart(scene, "r", 3));
    }

    [Fact]
    public void SnapPullsTheNearestCornerOrCentrePerAxis()
    {
        // e2 is the shape being moved, so it offers nothing to snap to.
        var scene = Make.Scene(Make.Rect("e1", 50, 50, 20, 20), Make.Rect("e2", 0, 40, 4, 4));
        // The excluded ids are left out of the targets, so a moving shape never snaps to itself.
        var targets = ShotSnap.Targets(scene, new HashSet<string> { "e2" });
        var moving = new Box(3, 47, 10, 10);

        // The moving box has left, centre and right at x 3, 8 and 13, and top, centre and bottom
        // at y 47, 52 and 57. The nearest pull within 8 is found per axis: on x the left edge
        // moves 3 onto x = 0; on y the centre moves 2 onto e1's top at 50, closer than the top
        // edge's 3 up to 50. That gives the offset (-3,-2).
        var snap = ShotSnap.SnapBox(targets, moving, 8);
        Assert.Equal(new Vec2(-3, -2), snap.Offset);
        Assert.Contains(new ShotSnapLine(new(0, 0), new(0, 100)), snap.Lines);
        // The y guide runs from the snapped centre at x = 5 to e1's far edge at x = 70.
        Assert.Contains(new ShotSnapLine(new(5, 50), new(70, 50)), snap.Lines);

        // With snapY off, only the x pull is applied, and the flags report which axes snapped.
        var xOnly = ShotSnap.SnapBox(targets, moving, 8, snapY: false);
        Assert.Equal((new Vec2(-3, 0), true, false), (xOnly.Offset, xOnly.SnappedX, xOnly.SnappedY));
        // (30,30) is more than 8 from every target on both axes, so the shared None result comes
        // back.
        Assert.Same(ShotSnapResult.None, ShotSnap.SnapPoint(targets, new(30, 30), 8));
    }
}
