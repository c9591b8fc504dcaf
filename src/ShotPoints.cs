namespace EVRARO.Shot;

/// <summary>
/// Arrow and line points - vertex read/write, moving, insert, delete, and midpoints - the
/// geometry behind point handles. On a closed line the first and last point move together.
/// </summary>
public static class ShotPoints {
  /// <summary>Whether <paramref name="e"/> gets point handles: a line or an arrow with at least two points.</summary>
  public static bool CanEdit(ShotElement e) =>
    e.Kind is ShotKind.Line or ShotKind.Arrow
    && e.Points.Length >= 2;

  /// <summary>
  /// <paramref name="e"/> with its points rewritten in world space - origin and size follow,
  /// so rotating or resizing later stays true to the drawn geometry.
  /// </summary>
  public static ShotElement WithWorldPoints(ShotElement e, IReadOnlyList<Vec2> world) {
    // With no points there is nothing to place, so the element is kept as is.
    if (world.Count == 0) return e;
    // Points are taken into the unrotated frame; the box centre there is the pivot the element's
    // angle turns about.
    var local = world.Select(p => p.Rotate(Vec2.Zero, -e.Angle)).ToList();
    var center = Box.Around(local).Center;
    // The shift makes the first point land back on world[0] once rotated about the new centre, so
    // the drawn first point does not jump.
    var shift = world[0] - local[0].Rotate(center, e.Angle);
    var placed = local.Select(p => p + shift).ToList();
    // The first point becomes the origin, so Points always start at zero.
    var origin = placed[0];
    return ShotGeometry.Normalize(e with {
      X = origin.X,
      Y = origin.Y,
      Points = [.. placed.Select(p => p - origin)]
    }).Touched();
  }

  /// <summary>
  /// <paramref name="e"/> with the points at <paramref name="indices"/> shifted by
  /// <paramref name="by"/>. On a closed line grabbing the head or the tail moves both ends at once.
  /// Invalid indices are ignored, and when nothing moves the element comes back unchanged.
  /// </summary>
  public static ShotElement MovePoints(ShotElement e, IEnumerable<int> indices, Vec2 by) {
    var world = ShotGeometry.WorldPoints(e, true);
    var moved = false;
    // Distinct stops a head and tail given together on a closed line from being moved twice.
    foreach (var i in WithSeam(e, indices).Distinct()) {
      if (i < 0 || i >= world.Length) continue;
      world[i] += by;
      moved = true;
    }
    return moved ? WithWorldPoints(e, world) : e;
  }

  /// <summary>A single point dragged to <paramref name="to"/> in world space - both at once on a closed line.</summary>
  public static ShotElement MovePoint(ShotElement e, int index, Vec2 to) {
    var world = ShotGeometry.WorldPoints(e, true);
    if (index < 0 || index >= world.Length) return e;
    // On a closed line both ends are set to the same spot, keeping the seam shut.
    foreach (var i in WithSeam(e, [index])) world[i] = to;
    return WithWorldPoints(e, world);
  }

  /// <summary>The indices that share a mark with one of <paramref name="indices"/>: a closed line has one, and dragging it moves both ends.</summary>
  private static IEnumerable<int> WithSeam(ShotElement e, IEnumerable<int> indices) {
    // Taken from Points while the index checks use the world array; the two are assumed to be the
    // same length.
    var last = e.Points.Length - 1;
    foreach (var i in indices) {
      yield return i;
      // Only an open-or-closed check per index; on an open line each index comes back alone.
      if (ShotGeometry.IsClosed(e)) {
        if (i == 0) yield return last;
        else if (i == last) yield return 0;
      }
    }
  }

  /// <summary>
  /// World midpoint of each segment (<c>Points.Length - 1</c> of them, between each adjacent pair),
  /// for placing insert-point handles on a selected line or arrow.
  /// </summary>
  public static Vec2[] Midpoints(ShotElement e) {
    var world = ShotGeometry.WorldPoints(e, true);
    // Math.Max keeps an empty line from asking for a negative array length.
    var segments = new Vec2[Math.Max(0, world.Length - 1)];
    for (int i = 0; i < segments.Length; i++) segments[i] = (world[i] + world[i + 1]) / 2;
    return segments;
  }

  /// <summary>
  /// <paramref name="e"/> with a new point inserted on <paramref name="segment"/> (the span between its
  /// <paramref name="segment"/> and <b><paramref name="segment"/>+1</b> points), at the span's midpoint or
  /// at <paramref name="at"/> when given - a drop lands where it was let go - and the index of that new
  /// point. Returns the element unchanged, with -1 when the segment doesn't exist.
  /// </summary>
  public static (ShotElement Element, int Inserted) InsertPoint(ShotElement e, int segment, Vec2? at = null) {
    var world = ShotGeometry.WorldPoints(e, true).ToList();
    // Valid segments run from 0 to Count - 2; a line of n points has n - 1.
    if (segment < 0 || segment >= world.Count - 1) return (e, -1);
    // The new point goes after the segment's start, so it takes index segment + 1 and the later
    // points shift up by one.
    world.Insert(segment + 1, at ?? (world[segment] + world[segment + 1]) / 2);
    return (WithWorldPoints(e, world), segment + 1);
  }

  /// <summary>
  /// <paramref name="e"/> with the points at <paramref name="indices"/> removed. At least two points
  /// stay: when removal would leave fewer, the lowest of the indices are spared. Invalid indices are
  /// ignored, and when nothing would be removed the element comes back unchanged.
  /// </summary>
  public static ShotElement RemovePoints(ShotElement e, IEnumerable<int> indices) {
    var world = ShotGeometry.WorldPoints(e, true);
    var gone = indices.Where(i => i >= 0 && i < world.Length).ToHashSet();
    if (gone.Count == 0) return e;

    // Spares enough to leave two points: 5 points with 4 to remove spares 1; 2 points with 1 to
    // remove spares 1.
    var keep = Math.Max(0, 2 - (world.Length - gone.Count));
    // The lowest indices are spared first, so the earlier points survive.
    foreach (var i in gone.Order().Take(keep).ToList()) gone.Remove(i);
    if (gone.Count == 0) return e;

    var remaining = world.Where((_, i) => !gone.Contains(i)).ToList();
    return WithWorldPoints(e, remaining);
  }

  /// <summary>
  /// World coordinates of the vertex before <paramref name="index"/>, or for the first vertex the
  /// second one (the first itself when it stands alone).
  /// </summary>
  public static Vec2 Neighbor(ShotElement e, int index) {
    var world = ShotGeometry.WorldPoints(e, true);
    // For index 0 this picks point 1, or point 0 when only one exists; a negative or too-large
    // index is not checked.
    return world[index > 0 ? index - 1 : Math.Min(1, world.Length - 1)];
  }
}
