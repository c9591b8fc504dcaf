using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>A point or an offset in scene units. Written to the scene JSON as {"x":…,"y":…}.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public static Vec2 Zero => default;

    [JsonIgnore] public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>This point turned by <paramref name="angle"/> radians about <paramref name="center"/>.</summary>
    public Vec2 Rotate(Vec2 center, double angle)
    {
        if (angle == 0) return this;
        var (sin, cos) = Math.SinCos(angle);
        var (dx, dy) = (X - center.X, Y - center.Y);
        return new(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
    }

    /// <summary>The distance from <paramref name="p"/> to the segment from <paramref name="a"/> to <paramref name="b"/>.</summary>
    public static double DistanceToSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a;
        var squared = ab.X * ab.X + ab.Y * ab.Y;
        // A segment of no length is its one point.
        var t = squared == 0 ? 0 : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / squared, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new(a.X * k, a.Y * k);
    public static Vec2 operator /(Vec2 a, double k) => new(a.X / k, a.Y / k);
}
