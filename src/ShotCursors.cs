using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

/// <summary>
/// Cursors drawn in the same geometry language as the tool icons: the tool's icon,
/// in white under black so it reads against anything, and brush circles.
/// All of them are drawn at the visual's DPI.
/// </summary>
internal static class ShotCursors
{
    /// <summary>Design-coordinate size of an icon, everywhere it is drawn.</summary>
    private const double IconGrid = 24;
    private const double BaseSize = 28;

    private static readonly Point Drip = new Point(20, 22);
    private static readonly Point DropperTip = new Point(2, 22);

    private static (Cursor Cursor, double Scale)? _bucket, _dropper;
    private static readonly Dictionary<(int Round, bool Cross, int Tiny), Cursor> Circles = new Dictionary<(int Round, bool Cross, int Tiny), Cursor>();

    /// <summary>Below this many pixels across, the brush is shown as the precise mark instead of a ring.</summary>
    internal const int TinyCircle = 5;
    /// <summary>Cross appears once the brush can hold it, <see cref="CrossInside"/> pixels across.</summary>
    internal const int CrossInside = 9;

    /// <summary>The Bucket tool's icon, hot at its drip.</summary>
    public static Cursor Bucket(Visual visual) => Make(visual, ref _bucket,
        Application.Current?.TryFindResource("Icon.Bucket") as Geometry, Drip);

    public static Cursor Eyedropper(Visual visual) => Make(visual, ref _dropper,
        ShotEditor.EyedropperIcon, DropperTip);

    /// <summary>
    /// Brush circle of diameter <paramref name="diameter"/> pixels: a black ring inside a
    /// white one, with a small + at its centre when <paramref name="cross"/> is asked for
    /// and the ring is at least <see cref="CrossInside"/> pixels across.
    /// Below <see cref="TinyCircle"/> pixels it is the precise mark.
    /// </summary>
    public static Cursor Circle(Visual visual, double diameter, bool cross)
    {
        var scale = VisualTreeHelper.GetDpi(visual).DpiScaleX;
        var round = Math.Max(1, (int)Math.Round(diameter * scale));
        // The ring bitmap is round + 6 pixels across. Above 250 it would not fit the cursor file's
        // one-byte size, so the stock cross is used instead.
        if (round + 6 > 250) return Cursors.Cross;

        //   key     what is drawn                      size
        // (n, c, 0) the ring, n pixels across          n + 6
        // (0, _, t) the precise mark at t/100 scale
        var key = round >= TinyCircle
            ? (Round: round, Cross: cross && round >= CrossInside, Tiny: 0)
            : (Round: 0, Cross: false, Tiny: (int)Math.Round(scale * 100));
        // Entries are never removed. The key range stays bounded because round is capped by the
        // check above.
        if (Circles.TryGetValue(key, out var ready)) return ready;
        try
        {
            var (pixels, side, hot) = key.Round != 0
                ? Ring(round, key.Cross) : Precise(scale);
            using var stream = new MemoryStream(CurFile(pixels, side, hot, hot));
            var cursor = new Cursor(stream);
            Circles[key] = cursor;
            return cursor;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or Win32Exception) { return Cursors.Cross; }
    }

    /// <summary>
    /// A drawn brush: a white ring and, on it, a black ring, optionally with a + at
    /// their middle, so where you aim is where a stroke lands.
    /// </summary>
    internal static (byte[] Bgra, int Side, int Hot) Ring(int round, bool cross)
    {
        var side = round + 6;
        var hot = side / 2;
        var art = new DrawingVisual();
        using (var dc = art.RenderOpen())
        {
            var centre = new Point(side / 2.0, side / 2.0);
            var radius = (round - 1) / 2.0;   // the black edge; the white ring is around it

            // The wide white pen goes first and the 1-pixel black pen goes over it, so the black
            // edge shows against any background. The 6 extra pixels leave room for the white pen's
            // width.
            dc.DrawEllipse(null, new Pen(Brushes.White, 2.6), centre, radius, radius);
            dc.DrawEllipse(null, new Pen(Brushes.Black, 1), centre, radius, radius);

            if (cross)
            {
                var apex = new Point(hot + 0.5, hot + 0.5);
                // At the smallest cross size, round 9, the radius is 4, so each arm is 2.5.
                var arm = Math.Min(4.0, radius - 1.5);   // arm = radius would cross the ring itself
                // The white pass reaches 0.8 further on each side so that it also outlines the
                // black arms' ends.
                var pens = new[] { (Pen: new Pen(Brushes.White, 2.6), Out: 0.8), (Pen: new Pen(Brushes.Black, 1), Out: 0.0) };
                foreach (var (pen, o) in pens)
                {
                    dc.DrawLine(pen, new Point(apex.X - arm - o, apex.Y), new Point(apex.X + arm + o, apex.Y));
                    dc.DrawLine(pen, new Point(apex.X, apex.Y - arm - o), new Point(apex.X, apex.Y + arm + o));
                }
            }
        }
        return (Pixels(art, side), side, hot);
    }

    /// <summary>
    /// The mark for a tiny brush: a black centre pixel and four black arms that start a
    /// gap away from it, each outlined in white.
    /// </summary>
    internal static (byte[] Bgra, int Side, int Hot) Precise(double scale)
    {
        // At scale 1 the gap is 3, outer is 6, the side is 15 and the hotspot is 7.
        var gap = Math.Max(3, (int)Math.Round(3 * scale));                  // the gap
        var outer = gap + Math.Max(3, (int)Math.Round(4 * scale));        // the arms' ends
        // The + 3 leaves the centre pixel and a 1-pixel white margin on each side.
        var side = outer * 2 + 3;
        var hot = outer + 1;
        Rect[] dots =
        {
            new Rect(hot, hot, 1, 1),
            new Rect(hot, hot - outer, 1, outer - gap + 1),
            new Rect(hot, hot + gap, 1, outer - gap + 1),
            new Rect(hot - outer, hot, outer - gap + 1, 1),
            new Rect(hot + gap, hot, outer - gap + 1, 1),
        };

        var art = new DrawingVisual();
        using (var dc = art.RenderOpen())
        {
            // All white outlines go down first, each 1 pixel larger all round, so no outline
            // covers a black arm.
            foreach (var d in dots) dc.DrawRectangle(Brushes.White, null, new Rect(d.X - 1, d.Y - 1, d.Width + 2, d.Height + 2));
            foreach (var d in dots) dc.DrawRectangle(Brushes.Black, null, d);
        }
        return (Pixels(art, side), side, hot);
    }

    private static byte[] Pixels(DrawingVisual picture, int side)
    {
        // At 96 DPI one bitmap unit is one device pixel. DPI scaling is applied by hand in the
        // callers, not by WPF.
        var bitmap = new RenderTargetBitmap(side, side, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(picture);
        var pixels = new byte[side * side * 4];
        bitmap.CopyPixels(pixels, side * 4, 0);
        Unpremultiply(pixels);   // the cursor file carries straight alpha
        return pixels;
    }

    private static Cursor Make(Visual visual, ref (Cursor Cursor, double Scale)? made, Geometry? icon, Point hot)
    {
        var scale = VisualTreeHelper.GetDpi(visual).DpiScaleX;
        // The cached cursor is only reused at the same DPI scale. Moving to a monitor with another
        // scale rebuilds it.
        if (made is (var cached, var at) && at == scale) return cached;
        if (icon == null) return Cursors.Cross;
        try
        {
            // The 24-unit icon is stretched to the whole bitmap, and the hotspot is scaled the
            // same way. At scale 1.5 the side is 42 and the drip (20, 22) lands at (35, 38).
            var side = (int)Math.Round(BaseSize * scale);
            var pixels = Draw(icon, side);
            using var stream = new MemoryStream(CurFile(pixels, side,
                (int)Math.Round(hot.X / IconGrid * side), (int)Math.Round(hot.Y / IconGrid * side)));
            var cursor = new Cursor(stream);
            made = (cursor, scale);
            return cursor;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or Win32Exception) { return Cursors.Cross; }
    }

    /// <summary>The icon, white under black so it reads against anything, at this size.</summary>
    private static byte[] Draw(Geometry icon, int side)
    {
        Pen Line(Brush brush, double thickness) => new Pen(brush, thickness)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var art = new DrawingVisual();
        using (var dc = art.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(side / IconGrid, side / IconGrid));
            dc.DrawGeometry(null, Line(Brushes.White, 3.6), icon);
            dc.DrawGeometry(null, Line(Brushes.Black, 1.8), icon);
            dc.Pop();
        }
        return Pixels(art, side);
    }

    /// <summary>The rendered pixels are premultiplied; the cursor file wants straight alpha.</summary>
    private static void Unpremultiply(byte[] pixels)
    {
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var a = pixels[i + 3];
            if (a == 0 || a == 255) continue;
            // This undoes the premultiplication. For example, 64 stored at alpha 128 becomes 64 *
            // 255 / 128 = 127.
            for (var c = 0; c < 3; c++) pixels[i + c] = (byte)Math.Min(255, pixels[i + c] * 255 / a);
        }
    }

    /// <summary>
    /// A DIB cursor file with one 32-bit frame.
    /// </summary>
    private static byte[] CurFile(byte[] pixels, int side, int hotX, int hotY)
    {
        // Each mask row is 1 bit per pixel, padded to 32 bits. For example, a side of 34 gives (34
        // + 31) / 32 * 4 = 8 bytes per row.
        var maskRow = (side + 31) / 32 * 4;
        var dib = 40 + pixels.Length + maskRow * side;
        using var bytes = new MemoryStream(22 + dib);
        using var writer = new BinaryWriter(bytes);
        writer.Write((ushort)0);
        writer.Write((ushort)2);
        writer.Write((ushort)1);
        // The directory entry holds the size in one byte. The 250 cap in Circle and the icon sizes
        // keep it below 256.
        writer.Write((byte)(side & 0xFF));
        writer.Write((byte)(side & 0xFF));
        writer.Write((byte)0);
        writer.Write((byte)0);
        // The hotspot is clamped so that rounding can never put it outside the bitmap.
        writer.Write((ushort)Math.Clamp(hotX, 0, side - 1));
        writer.Write((ushort)Math.Clamp(hotY, 0, side - 1));
        writer.Write(dib);
        // 22 is the offset of the DIB: a 6-byte header plus one 16-byte directory entry.
        writer.Write(22);

        writer.Write(40);
        writer.Write(side);
        // A cursor DIB's height counts the colour image and the AND mask stacked together, so it
        // is twice the side.
        writer.Write(side * 2);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(0);
        writer.Write(pixels.Length + maskRow * side);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);

        // DIB rows are stored bottom-up, so the top-down rendered rows are written from the last
        // to the first.
        for (var y = side - 1; y >= 0; y--) writer.Write(pixels, y * side * 4, side * 4);
        // The AND mask is all zero, so nothing is inverted and the alpha channel alone decides
        // what shows.
        writer.Write(new byte[maskRow * side]);
        writer.Flush();
        return bytes.ToArray();
    }
}
