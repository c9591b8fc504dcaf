/*
 * Axis-aligned rectangle value type whose derived edges, center and corners are excluded from
 * JSON, so only X, Y, Width and Height serialize. Factories build boxes from two points or a point
 * cloud; the rest test containment and overlap or grow and merge boxes.
 */
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>
/// An axis-aligned rectangle, the screen-space footprint of an element or a group of them.
/// Coordinates are in device pixels in the same space the screen adapter reports.
/// </summary>
public readonly record struct Box(double X, double Y, double Width, double Height)
{
   [JsonIgnore] public double Right => X + Width;

   [JsonIgnore] public double Bottom => Y + Height;

   [JsonIgnore] public Vec2 Center => new(X + Width / 2, Y + Height / 2);

   [JsonIgnore] public Vec2 TopLeft => new(X, Y);

   [JsonIgnore] public Vec2 BottomRight => new(Right, Bottom);

   /// <summary>
   /// Normalizes any two opposite corners; for example (10,5) and (2,9) give X 2, Y 5, Width 8,
   /// Height 4.
   /// </summary>
   public static Box FromPoints(Vec2 a, Vec2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

   public static Box Around(IEnumerable<Vec2> points)
   {
      // Extremes start inverted so the first point sets all four; with no points minX stays above
      // maxX and the result is default, a zero box at the origin.
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

      foreach (var point in points)
      {
         minX = Math.Min(minX, point.X);
         minY = Math.Min(minY, point.Y);
         maxX = Math.Max(maxX, point.X);
         maxY = Math.Max(maxY, point.Y);
      }

      return minX > maxX ? default : new(minX, minY, maxX - minX, maxY - minY);
   }

   public bool Contains(Vec2 p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

   public bool Contains(Box other) => other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

   /// <summary>
   /// Comparisons are inclusive, so boxes touching only at an edge or corner count as intersecting.
   /// </summary>
   public bool Intersects(Box other) => other.X <= Right && other.Right >= X && other.Y <= Bottom && other.Bottom >= Y;

   /// <summary>
   /// A negative amount shrinks the box, and Width or Height go negative once it exceeds half of
   /// them.
   /// </summary>
   public Box Inflate(double by) => new(X - by, Y - by, Width + by * 2, Height + by * 2);

   public Box Union(Box other) => FromPoints(new(Math.Min(X, other.X), Math.Min(Y, other.Y)), new(Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom)));

   public Vec2[] Corners() => [new(X, Y), new(Right, Y), new(Right, Bottom), new(X, Bottom)];
}
