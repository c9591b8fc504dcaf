/*
 * Draws sketch-style strokes and hatch fills with WPF. StrokeOutline and StrokePath choose between
 * doubled straight segments and a jittered smoothed curve, while Hatch draws clipped rows of
 * parallel scribbles. Each public entry starts a fresh RoughRng from a seed, and every draw
 * advances it in call order. Output repeats for a seed only while the number and order of draws
 * stay the same. Wobble sizes scale with ShotStyle.Roughness.
 */
using System.Windows;
using System.Windows.Media;

namespace EVRARO.Shot;

/// <summary>Hand-drawn renderings: jittered double-stroked outlines, and scribble hatch fills. Deterministic per element Seed.</summary>
public static class Rough
{
   /// <summary>
   /// Strokes an element's true <paramref name="outline"/> hand-drawn: diamonds and sharp rectangles
   /// corner to corner, everything else as a jittered flattened curve.
   /// </summary>
   public static void StrokeOutline(DrawingContext dc, ShotElement e, Geometry outline)
   {
      var pen = ShotPainter.StrokePen(e.Style, roundCaps: true);
      var random = new RoughRng(e.Seed);

      if (e.Kind == ShotKind.Diamond || (e.Kind == ShotKind.Rectangle && e.Style.Edges == ShotEdges.Sharp))
      {
         var corners = Corners(outline);

         // The modulo wraps the last corner back to the first, closing the polygon.
         for (int i = 0; i < corners.Count; i++)
            DoubleLine(dc, pen, corners[i], corners[(i + 1) % corners.Count], e.Style, random, 2);
      }
      else
      {
         // Samples stay at least six times max(StrokeWidth, 1.5) apart, so width 2 gives points 12
         // px or more apart for Smooth to curve between.
         var points = Flatten(outline, Math.Max(e.Style.StrokeWidth, 1.5));

         // Both passes share one generator, so the second gets different offsets and the outline
         // appears doubled.
         for (int pass = 0; pass < 2; pass++)
            dc.DrawGeometry(null, pen, ShotPainter.Smooth(Jitter(points, e.Style, random, pass), closed: true));
      }
   }

   /// <summary>Strokes a polyline or a polygon, each point jittered; <paramref name="curved"/> rounds it through the points.</summary>
   public static void StrokePath(DrawingContext dc, ShotElement e, IReadOnlyList<Vec2> points, bool curved)
   {
      var pen = ShotPainter.StrokePen(e.Style, roundCaps: true);
      var random = new RoughRng(e.Seed);

      // With fewer than two points the loop draws nothing.
      if (!curved || points.Count < 3)
      {
         for (int i = 1; i < points.Count; i++)
            DoubleLine(dc, pen, points[i - 1], points[i], e.Style, random, 2);
      }
      else
      {
         // Smoothing first and flattening after makes the jitter follow the rounded curve rather
         // than the raw corners.
         var coarse = Flatten(ShotPainter.Smooth(points, false), Math.Max(e.Style.StrokeWidth, 1.5));

         for (int pass = 0; pass < 2; pass++)
            dc.DrawGeometry(null, pen, ShotPainter.Smooth(Jitter(coarse, e.Style, random, pass), false));
      }
   }

   /// <summary>Hatches the <paramref name="outline"/> with scribbled parallel strokes, clipped to it.</summary>
   public static void Hatch(DrawingContext dc, Geometry outline, ShotStyle style, int seed)
   {
      // XOR with a constant gives the hatch a different random sequence from an outline drawn with
      // the same seed.
      var random = new RoughRng(seed ^ 0x5bd1e995);
      // Hatch ink takes the fill color and half the stroke width, at least 0.5, and is always
      // solid so dash styles never apply.
      var ink = style with { Stroke = style.Fill, StrokeWidth = Math.Max(0.5, style.StrokeWidth / 2), StrokeStyle = ShotStrokeStyle.Solid };
      var pen = ShotPainter.StrokePen(ink, roundCaps: true);
      // StrokeWidth 3 gives a 12 px gap; anything below 1 gives the 4 px minimum.
      double gap = Math.Max(4, style.StrokeWidth * 4);

      // Lines overshoot the bounds, and the clip trims them to the outline's shape; the Pop below
      // must pair with it.
      dc.PushClip(outline);
      HatchLines(dc, pen, outline.Bounds, -41, gap, ink, random);

      // The second set at 49 degrees crosses the first, at -41, at right angles.
      if (style.FillStyle == ShotFillStyle.CrossHatch)
         HatchLines(dc, pen, outline.Bounds, 49, gap, ink, random);

      dc.Pop();
   }

   private static void HatchLines(DrawingContext dc, Pen pen, Rect bounds, double degrees, double gap, ShotStyle style, RoughRng random)
   {
      if (bounds.IsEmpty)
         return;

      double radians = degrees * Math.PI / 180;
      var along = new Vec2(Math.Cos(radians), Math.Sin(radians));
      var across = new Vec2(-along.Y, along.X);
      var center = new Vec2(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
      // Half the diagonal plus one gap lets every line span the bounds at any angle. For 60×80
      // bounds and gap 8, reach is 58 and offsets run -58, -50 … 54, giving 15 lines.
      double reach = Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height) / 2 + gap;

      for (double offset = -reach; offset <= reach; offset += gap)
      {
         var mid = center + across * offset;
         var from = mid - along * reach;
         var to = mid + along * reach;

         // At zero roughness lines are drawn straight and consume no random draws.
         if (style.Roughness > 0)
            DoubleLine(dc, pen, from, to, style, random, 1);
         else
            dc.DrawLine(pen, ShotPainter.P(from), ShotPainter.P(to));
      }
   }

   /// <summary>Two imprecise passes over one segment, the way rough.js strokes a ruled line.</summary>
   private static void DoubleLine(DrawingContext dc, Pen pen, Vec2 from, Vec2 to, ShotStyle style, RoughRng random, int passes = 2)
   {
      double length = (to - from).Length;

      // Segments under half a pixel are skipped without consuming random draws.
      if (length < 0.5)
         return;

      // Full jitter up to 200 px, 0.4 beyond 500, linear between; 350 px gives 1 − 0.6·150/300 =
      // 0.7.
      double taper = length < 200 ? 1 : length > 500 ? 0.4 : 1 - 0.6 * (length - 200) / 300;
      double magnitude = style.Roughness * 2;

      // Squared comparison caps magnitude at a tenth of the length: Roughness 3 gives 6, but on a
      // 40 px segment 3600 exceeds 1600, so it drops to 4.
      if (magnitude * magnitude * 100 > length * length)
         magnitude = length / 10;

      double bowing = 1;

      for (int pass = 0; pass < passes; pass++)
      {
         double jitter = (pass == 0 ? magnitude : magnitude * 0.5) * taper;
         // Control points sit at curve and twice curve along the segment, curve in [0.2, 0.4).
         double curve = 0.2 + random.Next() * 0.2;
         // Adds an offset perpendicular to the segment, proportional to its length, so longer
         // lines bow further. Each pass makes eleven random draws.
         double sx = bowing * style.Roughness * (to.Y - from.Y) / 200 + random.Spread(jitter);
         double sy = bowing * style.Roughness * (from.X - to.X) / 200 + random.Spread(jitter);
         var start = new Vec2(from.X + random.Spread(jitter), from.Y + random.Spread(jitter));
         var end = new Vec2(to.X + random.Spread(jitter), to.Y + random.Spread(jitter));
         var control1 = new Vec2(sx + from.X + (to.X - from.X) * curve + random.Spread(jitter), sy + from.Y + (to.Y - from.Y) * curve + random.Spread(jitter));
         var control2 = new Vec2(sx + from.X + 2 * (to.X - from.X) * curve + random.Spread(jitter), sy + from.Y + 2 * (to.Y - from.Y) * curve + random.Spread(jitter));

         var geometry = new StreamGeometry();

         using (var g = geometry.Open())
         {
            g.BeginFigure(ShotPainter.P(start), false, false);
            g.BezierTo(ShotPainter.P(control1), ShotPainter.P(control2), ShotPainter.P(end), isStroked: true, isSmoothJoin: true);
         }

         geometry.Freeze();
         dc.DrawGeometry(null, pen, geometry);
      }
   }

   /// <summary>Flattens the first figure of a geometry to points at least six steps apart.</summary>
   private static List<Vec2> Flatten(Geometry geometry, double step)
   {
      // Only the first figure is read, since the loop breaks after it.
      var flat = geometry.GetFlattenedPathGeometry(tolerance: 0.5, ToleranceType.Absolute);
      var points = new List<Vec2>();

      foreach (var figure in flat.Figures)
      {
         points.Add(new(figure.StartPoint.X, figure.StartPoint.Y));

         foreach (var segment in figure.Segments)
         {
            var line = segment as PolyLineSegment;
            var pts = line != null
               ? line.Points
               : segment is LineSegment single
                  ? new PointCollection { single.Point }
                  : new PointCollection();

            foreach (var pt in pts)
            {
               var p = new Vec2(pt.X, pt.Y);

               // Distance is measured from the last kept point, so the figure's final point is
               // dropped when it lies within six steps of it.
               if ((p - points[^1]).Length >= step * 6)
                  points.Add(p);
            }
         }

         break;
      }

      return points;
   }

   /// <summary>A flattened geometry's corner points, without the curve samples between them.</summary>
   private static List<Vec2> Corners(Geometry outline)
   {
      // A much finer tolerance than Flatten's keeps vertices close to the true corners.
      var flat = outline.GetFlattenedPathGeometry(tolerance: 0.01, ToleranceType.Absolute);
      var points = new List<Vec2>();

      foreach (var figure in flat.Figures)
      {
         points.Add(new(figure.StartPoint.X, figure.StartPoint.Y));

         foreach (var segment in figure.Segments)
         {
            switch (segment)
            {
               case PolyLineSegment line:
                  points.AddRange(line.Points.Select(p => new Vec2(p.X, p.Y)));
                  break;
               case LineSegment one:
                  points.Add(new(one.Point.X, one.Point.Y));
                  break;
            }
         }

         break;
      }

      // A closed figure may repeat its start point at the end; removing it stops the wrap-around
      // from drawing a zero-length edge.
      if (points.Count > 1 && (points[^1] - points[0]).Length < 0.01)
         points.RemoveAt(points.Count - 1);

      return points;
   }

   private static List<Vec2> Jitter(IReadOnlyList<Vec2> points, ShotStyle style, RoughRng random, int pass)
   {
      // First pass scatters each point by up to ±1.2×Roughness, the second by ±0.8×, using two
      // draws per point.
      double range = style.Roughness * (pass == 0 ? 1.2 : 0.8);
      return points.Select(p => new Vec2(p.X + random.Spread(range), p.Y + random.Spread(range))).ToList();
   }

   /// <summary>Deterministic, seedable hand noise.</summary>
   sealed class RoughRng(int seed)
   {
      /// <summary>
      /// Negative seeds wrap to large unsigned values.
      /// </summary>
      private uint state = unchecked((uint)seed);

      public double Next()
      {
         uint t = state += 0x6D2B79F5;
         t = (t ^ (t >> 15)) * (t | 1u);
         t ^= t + ((t ^ (t >> 7)) * (t | 61u));

         // Dividing by 2^32 maps the 32-bit value into [0, 1).
         return (t ^ (t >> 14)) / 4294967296.0;
      }

      /// <summary>
      /// Maps Next into [-range, range).
      /// </summary>
      public double Spread(double range) => (Next() * 2 - 1) * range;
   }
}
