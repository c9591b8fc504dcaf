using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EVRARO.Shot;

/// Renders a shot scene: single elements for the editor canvas and whole scenes into bitmaps.
public static class ShotPainter
{
	public static readonly FontFamily DefaultFont = new("Segoe UI, Malgun Gothic");

	/// Board mosaics covering more pixels than this draw a plain overlay instead.
	private const double MaxMosaicPixels = 16_000_000;
	/// The pixel budget for a detail render.
	private const double DetailMaxPixels = 64_000_000;

	/// Mask rings turned into frozen geometry once per ring array.
	private static readonly ConditionalWeakTable<Vec2[][], StreamGeometry> MaskRings = [];

	public static void Draw(DrawingContext dc, ShotElement e, PaintContext context)
	{
		if (e.Hidden) return;
		var box = ShotGeometry.Bounds(e);
		var pushed = 0;
		// An opacity of 100 or more pushes nothing.
		if (e.Style.Opacity < 100)
		{
			dc.PushOpacity(e.Style.Opacity / 100.0);
			pushed++;
		}

		if (e.Angle != 0)
		{
			// The angle is stored in radians and WPF rotates in degrees, about the box centre.
			dc.PushTransform(Frozen(new RotateTransform(e.Angle * 180 / Math.PI, box.Center.X, box.Center.Y)));
			pushed++;
		}

		var maskClip = MaskClip(e);
		if (maskClip is not null)
		{
			dc.PushClip(maskClip);
			pushed++;
		}

		try
		{
			switch (e.Kind)
			{
				case ShotKind.Rectangle:
					DrawClosed(dc, e, RectangleOutline(e, box));
					break;
				case ShotKind.Diamond:
					DrawClosed(dc, e, Polygon(ShotGeometry.Diamond(box), e.Style.Edges == ShotEdges.Round));
					break;
				case ShotKind.Ellipse:
					DrawClosed(dc, e, Frozen(new EllipseGeometry(new Rect(box.X, box.Y, box.Width, box.Height))));
					break;
				case ShotKind.Arrow:
				case ShotKind.Line:
					DrawLinear(dc, e);
					break;
				case ShotKind.Freedraw:
					DrawFreehand(dc, e, highlighter: false);
					break;
				case ShotKind.Highlighter:
					DrawFreehand(dc, e, highlighter: true);
					break;
				case ShotKind.Text:
					DrawText(dc, e, box);
					break;
				case ShotKind.Mosaic:
					DrawMosaic(dc, e, box, context);
					break;
				case ShotKind.Step:
					DrawStep(dc, e, box, context);
					break;
				case ShotKind.Image:
					DrawImageElement(dc, e, box, context);
					break;
			}
		}
		finally
		{
			// Pops exactly as many times as pushes were made above, even when drawing throws, so
			// the caller's context stays balanced.
			for (var i = 0; i < pushed; i++) dc.Pop();
		}
	}

	// ---- mask shape and clip --------------------------------------------------------------

	/// An even-odd shape from closed rings, optionally inside a surrounding rectangle.
	private static StreamGeometry MaskShape(Rect around, Vec2[][] rings)
	{
		var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
		using (var g = geometry.Open())
		{
			if (!around.IsEmpty)
			{
				g.BeginFigure(around.TopLeft, true, true);
				g.LineTo(around.TopRight, true, false);
				g.LineTo(around.BottomRight, true, false);
				g.LineTo(around.BottomLeft, true, false);
			}

			foreach (var ring in rings)
				if (ring.Length > 0)
				{
					g.BeginFigure(P(ring[0]), true, true);
					for (var k = 1; k < ring.Length; k++) g.LineTo(P(ring[k]), true, false);
				}
		}

		geometry.Freeze();
		return geometry;
	}

	/// The clip of an element with a mask: a rectangle reaching past the painted bounds, combined
	/// even-odd with the mask rings scaled onto the mask box. Null for an element without a mask.
	private static Geometry? MaskClip(ShotElement e)
	{
		var rings = e.Mask;
		if (rings is null) return null;
		var frame = ShotGeometry.MaskBox(e);
		// The geometry is cached per ring array instance, so a changed mask must be a new array or
		// the stale shape is reused.
		var shape = MaskRings.GetValue(rings, r => MaskShape(Rect.Empty, r));
		var area = ShotGeometry.PaintBounds(e).Union(frame);
		// The padding leaves room for the stroke and antialiasing beyond the painted bounds, so
		// the clip's outer edge never trims the element.
		var reach = area.Inflate(Math.Max(0, e.Style.StrokeWidth) + 4);
		var clip = new GeometryGroup { FillRule = FillRule.EvenOdd };
		// Combined even-odd with the rings, the surrounding rectangle makes the clip keep
		// everything outside the rings and cut out their interiors.
		clip.Children.Add(Frozen(new RectangleGeometry(R(reach))));
		clip.Children.Add(Frozen(new GeometryGroup
		{
			Children = { shape },
			Transform = Frozen(new MatrixTransform(frame.Width, 0, 0, frame.Height, frame.X, frame.Y)),
		}));
		return Frozen(clip);
	}

	/// Paints a filled block into an element's box, masked and rotated like its own outline.
	public static void DrawBlock(DrawingContext dc, ShotElement e, Brush brush)
	{
		var box = ShotGeometry.Bounds(e);
		if (e.Angle != 0) dc.PushTransform(Frozen(new RotateTransform(e.Angle * 180 / Math.PI, box.Center.X, box.Center.Y)));
		var clip = MaskClip(e);
		if (clip is not null) dc.PushClip(clip);
		dc.DrawRectangle(brush, null, R(box));
		if (clip is not null) dc.Pop();
		if (e.Angle != 0) dc.Pop();
	}

	/// Paints the base image, clipped by the scene's base mask when it keeps one.
	public static void DrawBase(DrawingContext dc, BitmapSource image, ShotScene scene)
	{
		var bounds = new Rect(0, 0, scene.BaseWidth, scene.BaseHeight);
		var rings = scene.BaseMask;
		// The whole base rectangle joins the rings in an even-odd shape, so the clip keeps the
		// base outside the rings and removes their interiors.
		if (rings is not null) dc.PushClip(MaskShape(bounds, rings));
		dc.DrawImage(image, bounds);
		// Pops on the scene's mask again, so this stays balanced only if BaseMask doesn't change
		// during the draw.
		if (scene.BaseMask is not null) dc.Pop();
	}

	// ---- brushes and pens -----------------------------------------------------------------

	public static Color ToColor(ShotColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);

	public static SolidColorBrush Solid(ShotColor c) => Frozen(new SolidColorBrush(ToColor(c)));

	public static Pen StrokePen(ShotStyle style, bool roundCaps = true)
	{
		var width = Math.Max(0.1, style.StrokeWidth);
		var pen = new Pen(Solid(style.Stroke), width)
		{
			LineJoin = PenLineJoin.Round,
			StartLineCap = roundCaps ? PenLineCap.Round : PenLineCap.Flat,
			EndLineCap = roundCaps ? PenLineCap.Round : PenLineCap.Flat,
		};
		if (style.StrokeStyle == ShotStrokeStyle.Dashed)
		{
			const double dash = 8;
			// WPF dash lengths are multiples of the pen width, so dividing by the width keeps
			// dashes 8 units long and gaps 8 units plus the width whatever the thickness. The
			// added width allows for the caps.
			pen.DashStyle = new DashStyle([dash / width, (dash + width) / width], 0);
			pen.DashCap = PenLineCap.Flat;
		}
		else if (style.StrokeStyle == ShotStrokeStyle.Dotted)
		{
			// A zero-length dash with round caps draws a dot one width across, spaced 6 units plus
			// a width apart.
			pen.DashStyle = new DashStyle([0, (6 + width) / width], 0);
			pen.DashCap = PenLineCap.Round;
		}

		pen.Freeze();
		return pen;
	}

	// ---- geometry -------------------------------------------------------------------------

	private static Geometry RectangleOutline(ShotElement e, Box box)
	{
		var radius = e.Style.Edges == ShotEdges.Round ? Math.Min(Math.Min(box.Width, box.Height) * 0.25, 32) : 0;
		return Frozen(new RectangleGeometry(new Rect(box.X, box.Y, box.Width, box.Height), radius, radius));
	}

	private static Geometry Polygon(IReadOnlyList<Vec2> points, bool round)
	{
		var geometry = new StreamGeometry();
		using (var g = geometry.Open())
		{
			g.BeginFigure(P(points[0]), true, true);
			for (var i = 1; i < points.Count; i++) g.LineTo(P(points[i]), true, round);
		}

		geometry.Freeze();
		return geometry;
	}

	/// A closed shape: interior fill then outline, the outline honouring the alignment.
	private static void DrawClosed(DrawingContext dc, ShotElement e, Geometry outline)
	{
		var style = e.Style;
		if (style.Filled)
			if (style.FillStyle == ShotFillStyle.Solid) dc.DrawGeometry(Solid(style.Fill), null, outline);
			else Rough.Hatch(dc, outline, style, e.Seed);

		if (style.Roughness > 0)
			Rough.StrokeOutline(dc, e, outline);
		else
			DrawOutline(dc, style, outline);
	}

	/// The outline of a plain stroke, Inside and Outside by clipping to the shape or to its
	/// complement; doubling the width first makes the drawn band exactly the stroke width.
	private static void DrawOutline(DrawingContext dc, ShotStyle style, Geometry outline)
	{
		if (style.StrokeAlign == ShotStrokeAlign.Center)
		{
			dc.DrawGeometry(null, StrokePen(style), outline);
			return;
		}

		var area = outline.Bounds;
		// The excluding rectangle must reach past the doubled pen's outer half, which extends up
		// to twice the stroke width beyond the outline.
		area.Inflate(style.StrokeWidth * 2 + 2, style.StrokeWidth * 2 + 2);
		dc.PushClip(style.StrokeAlign == ShotStrokeAlign.Inside
			? outline
			: Frozen(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(area), outline)));
		// Only the half of a pen band on one side of the outline survives the clip, so doubling
		// the width leaves a visible band exactly the stroke width.
		dc.DrawGeometry(null, StrokePen(style with { StrokeWidth = style.StrokeWidth * 2 }), outline);
		dc.Pop();
	}

	private static void DrawLinear(DrawingContext dc, ShotElement e)
	{
		var points = ShotGeometry.WorldPoints(e);
		if (points.Length < 2) return;
		var pen = StrokePen(e.Style);
		var curved = e.Kind == ShotKind.Arrow
			? e.Style.ArrowType == ShotArrowType.Round
			: e.Style.Edges == ShotEdges.Round;
		var ring = ShotGeometry.IsClosed(e);
		// Smoothing needs at least 3 points; two points always draw straight.
		var geometry = curved && points.Length > 2 ? Smooth(points, ring) : Polyline(points, ring);
		if (ring && e.Style.Filled)
			if (e.Style.FillStyle == ShotFillStyle.Solid) dc.DrawGeometry(Solid(e.Style.Fill), null, geometry);
			else Rough.Hatch(dc, geometry, e.Style, e.Seed);

		if (e.Style.Roughness > 0) Rough.StrokePath(dc, e, points, curved);
		else if (ring) DrawOutline(dc, e.Style, geometry);
		else dc.DrawGeometry(null, pen, geometry);
		if (!ShotGeometry.HasHeads(e)) return;

		var head = ShotGeometry.ArrowHeadLength(e);
		DrawHead(dc, e.Style.EndHead, points[^1], points[^2], head, e.Style);
		DrawHead(dc, e.Style.StartHead, points[0], points[1], head, e.Style);
	}

	private static Geometry Polyline(IReadOnlyList<Vec2> points, bool closed)
	{
		var geometry = new StreamGeometry();
		using (var g = geometry.Open())
		{
			g.BeginFigure(P(points[0]), closed, closed);
			for (var i = 1; i < points.Count; i++) g.LineTo(P(points[i]), true, true);
		}

		geometry.Freeze();
		return geometry;
	}

	/// A Catmull-Rom curve through the points (cubic beziers, wrapping around when closed).
	public static Geometry Smooth(IReadOnlyList<Vec2> points, bool closed)
	{
		var geometry = new StreamGeometry();
		int n = points.Count;
		using (var g = geometry.Open())
		{
			g.BeginFigure(P(points[0]), closed, closed);
			for (var i = 0; i < n - 1; i++)
			{
				// The ends of an open curve repeat the endpoint as their missing neighbour, and a
				// closed curve wraps around.
				var p0 = points[i == 0 ? (closed ? n - 1 : 0) : i - 1];
				var p1 = points[i];
				var p2 = points[i + 1];
				var p3 = points[i + 2 < n ? i + 2 : (closed ? (i + 2) % n : n - 1)];
				// Catmull-Rom tangents divided by 6 give the equivalent cubic bezier control
				// points.
				var c1 = p1 + (p2 - p0) / 6;
				var c2 = p2 - (p3 - p1) / 6;
				g.BezierTo(P(c1), P(c2), P(p2), true, true);
			}
		}

		geometry.Freeze();
		return geometry;
	}

	private static void DrawHead(DrawingContext dc, ShotArrowhead kind, Vec2 tip, Vec2 before, double size, ShotStyle style)
	{
		if (kind == ShotArrowhead.None) return;
		var dir = tip - before;
		// A zero-length last segment has no direction, so no head is drawn.
		if (dir.Length < 1e-6) return;
		dir = dir / dir.Length;
		var normal = new Vec2(-dir.Y, dir.X);
		var pen = StrokePen(style with { StrokeStyle = ShotStrokeStyle.Solid });
		var fill = Solid(style.Stroke);
		var filled = kind is not (ShotArrowhead.TriangleOutline or ShotArrowhead.CircleOutline or ShotArrowhead.DiamondOutline);
		switch (kind)
		{
			case ShotArrowhead.Arrow:
			{
				var a = tip - dir * size + normal * size * 0.5;
				var b = tip - dir * size - normal * size * 0.5;
				dc.DrawGeometry(null, pen, Polyline([a, tip, b], false));
				break;
			}

			case ShotArrowhead.Triangle:
			case ShotArrowhead.TriangleOutline:
				dc.DrawGeometry(filled ? fill : null, pen, Polygon(
					[tip, tip - dir * size + normal * size * 0.5, tip - dir * size - normal * size * 0.5], false));
				break;
			case ShotArrowhead.Circle:
			case ShotArrowhead.CircleOutline:
			{
				var radius = size * 0.35;
				var center = tip - dir * radius;
				dc.DrawEllipse(filled ? fill : null, pen, P(center), radius, radius);
				break;
			}

			case ShotArrowhead.Diamond:
			case ShotArrowhead.DiamondOutline:
			{
				var m = size * 0.45;
				var c = tip - dir * m;
				dc.DrawGeometry(filled ? fill : null, pen, Polygon([tip, c + normal * m * 0.6, c - dir * m, c - normal * m * 0.6], false));
				break;
			}

			case ShotArrowhead.Bar:
				dc.DrawLine(pen, P(tip + normal * size * 0.5), P(tip - normal * size * 0.5));
				break;
		}
	}

	// ---- freehand and highlighter ---------------------------------------------------------

	/// A freehand stroke: one recorded with pressure draws as a variable-width ribbon; others
	/// stroke a smoothed path, the soft tip through DrawSoftStroke and the highlighter at
	/// reduced opacity.
	private static void DrawFreehand(DrawingContext dc, ShotElement e, bool highlighter)
	{
		var points = ShotGeometry.StrokePoints(e, false);
		if (points.Length == 0) return;
		// The ribbon is used only when every point has a pressure sample.
		if (!highlighter && e.Pressures.Length == points.Length)
		{
			DrawPenStroke(dc, e, points);
			return;
		}

		var pen = StrokePen(e.Style with { StrokeStyle = ShotStrokeStyle.Solid });
		if (points.Length == 1 && !highlighter && e.Style.Tip == "soft")
		{
			DrawSoftStroke(dc, e.Style, null, P(points[0]));
			return;
		}

		if (points.Length == 1)
			dc.DrawEllipse(pen.Brush, null, P(points[0]), pen.Thickness / 2, pen.Thickness / 2);
		else
		{
			var path = points.Length > 2 ? Smooth(points, false) : Polyline(points, false);
			if (!highlighter && e.Style.Tip == "soft") DrawSoftStroke(dc, e.Style, path, null);
			else if (!highlighter) dc.DrawGeometry(null, pen, path);
			else
			{
				dc.PushOpacity(0.42);
				dc.DrawGeometry(null, pen, path);
				dc.Pop();
			}
		}
	}

	/// The Soft tip: nested bands from the outside in, each drawn with the alpha that brings the
	/// accumulated coverage up to the SoftLine profile at its edge; a translucent stroke color
	/// caps the whole stack at its own alpha.
	private static void DrawSoftStroke(DrawingContext dc, ShotStyle style, Geometry? path, Point? dot)
	{
		const double sigmas = ShotGeometry.SoftReach;
		var width = Math.Max(0.1, style.StrokeWidth);
		// The band count grows with the width, about one band per 2 pixels of half reach, but
		// stays between 16 and 64. A width of 10 gives ceil(5) = 5, so it is raised to 16.
		var rows = Math.Clamp((int)Math.Ceiling(width * sigmas / 2 / 1.5), 16, 64);
		var color = ToColor(style.Stroke);
		var opaque = Color.FromRgb(color.R, color.G, color.B); // a translucent stroke keeps its alpha as the ceiling
		var translucent = color.A < 255;
		// The bands are drawn opaque in colour and the stroke alpha is applied once around the
		// stack, so overlapping bands never exceed the stroke's own alpha.
		if (translucent) dc.PushOpacity(color.A / 255.0);
		var previous = 0.0;
		for (var row = 0; row < rows; row++)
		{
			// The reach runs from the full 1.5 sigmas down to one step, so the outermost band is
			// drawn first. Each later, narrower band is drawn over it.
			var reach = sigmas * (rows - row) / rows;
			// Coverage is sampled at the middle of the step, half a step inside the band's edge.
			var coverage = SoftLine(reach - sigmas / rows / 2);
			// Coverage stacks as 1 - (1 - a)(1 - b), so this row's alpha is the one that lifts the
			// coverage reached so far to this row's target. For example, with previous 0.5 and
			// target 0.75, it draws 0.5.
			var drawn = previous >= 1 ? 0 : 1 - (1 - coverage) / (1 - previous);
			previous = coverage;
			// Rows adding almost nothing are skipped; they would round to an alpha near zero
			// anyway.
			if (drawn <= 0.002) continue;
			var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * Math.Min(1, drawn)), opaque.R, opaque.G, opaque.B));
			brush.Freeze();
			var diameter = width * reach;
			if (dot is not null)
			{
				dc.DrawEllipse(brush, null, dot.Value, diameter / 2, diameter / 2);
				continue;
			}

			var band = new Pen(brush, diameter) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
			band.Freeze();
			dc.DrawGeometry(null, band, path);
		}

		if (translucent) dc.Pop();
	}

	/// Coverage at distance r: one minus the product of Gaussian misses over a row of samples
	/// half a unit apart.
	public static double SoftLine(double r)
	{
		var missed = 1.0;
		for (var k = -8; k <= 8; k++)
		{
			var d = r * r + k * 0.5 * (k * 0.5);
			// The constant 0.4418 sets the Gaussian width. The 17 samples span ±4 units.
			missed *= 1 - Math.Exp(-d / 0.4418);
		}

		return 1 - missed;
	}

	/// A variable-width stroke: the left and right edges offset each point by its pressure-scaled,
	/// tapered half width, are joined by smooth curves, and the ends close with arcs matched to
	/// the end widths.
	private static void DrawPenStroke(DrawingContext dc, ShotElement e, Vec2[] points)
	{
		var brush = Solid(e.Style.Stroke);
		var n = points.Length;

		// cumulative lengths for the dip taper
		var cum = new double[n];
		for (var i = 1; i < n; i++) cum[i] = cum[i - 1] + (points[i] - points[i - 1]).Length;
		var total = cum[^1];
		var width = Math.Max(0.1, e.Style.StrokeWidth);
		// A stroke shorter than half its width draws as a single dot.
		if (n == 1 || total < width * 0.5)
		{
			// a dot: one round pad at the press pressure
			var r = width * ShotGeometry.PenScale(e.Pressures[0]) / 2;
			dc.DrawEllipse(brush, null, P(points[0]), r, r);
			return;
		}

		// The taper runs over 30% of the length, but no more than 5 widths.
		var dipLength = Math.Min(total * 0.3, width * 5);
		var half = new double[n];
		for (var j = 0; j < n; j++)
			half[j] = width * ShotGeometry.PenScale(e.Pressures[j]) / 2 * ShotGeometry.Taper(cum[j], total, dipLength);

		// widths averaged over a 3-sample window
		var smooth = new double[n];
		for (var j = 0; j < n; j++)
			smooth[j] = (half[Math.Max(0, j - 1)] + half[j] * 2 + half[Math.Min(n - 1, j + 1)]) / 4;
		var left = new Vec2[n];
		var right = new Vec2[n];
		for (var j = 0; j < n; j++)
		{
			// normal of the central-difference tangent, falling back to the previous segment and
			// then to the x axis when the neighbours coincide
			var tangent = points[Math.Min(n - 1, j + 1)] - points[Math.Max(0, j - 1)];
			// Coincident neighbours fall back to the previous segment, then to the x axis, so the
			// normal is never NaN.
			if (tangent.Length < 1e-9) tangent = j > 0 ? points[j] - points[j - 1] : new Vec2(1, 0);
			if (tangent.Length < 1e-9) tangent = new Vec2(1, 0);
			tangent /= tangent.Length;
			var normal = new Vec2(-tangent.Y, tangent.X) * smooth[j];
			left[j] = points[j] + normal;
			right[j] = points[j] - normal;
		}

		var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
		using (var g = geometry.Open())
		{
			g.BeginFigure(P(left[0]), true, true);
			SmoothTo(g, left);
			// The arcs use the end's half width as their radius, joining the left edge to the
			// right one in a round cap.
			g.ArcTo(P(right[n - 1]), new Size(smooth[n - 1], smooth[n - 1]), 0, false, SweepDirection.Counterclockwise, true, true);
			// The right edge is walked backwards so the outline closes as one loop.
			Array.Reverse(right);
			SmoothTo(g, right);
			g.ArcTo(P(left[0]), new Size(smooth[0], smooth[0]), 0, false, SweepDirection.Counterclockwise, true, true);
		}

		geometry.Freeze();
		dc.DrawGeometry(brush, null, geometry);
	}

	/// Appends a Catmull-Rom bezier chain from the current point, through the points in order.
	private static void SmoothTo(StreamGeometryContext g, IReadOnlyList<Vec2> points)
	{
		int n = points.Count;
		for (var i = 0; i < n - 1; i++)
		{
			var p0 = points[Math.Max(0, i - 1)];
			var p1 = points[i];
			var p2 = points[i + 1];
			var p3 = points[Math.Min(n - 1, i + 2)];
			g.BezierTo(
				P(p1 + (p2 - p0) / 6),
				P(p2 - (p3 - p1) / 6),
				P(p2),
				true, true);
		}
	}

	// ---- text -----------------------------------------------------------------------------

	public static FontFamily Font(ShotStyle style) =>
		string.IsNullOrWhiteSpace(style.FontFamily) ? DefaultFont : new FontFamily(style.FontFamily);

	/// The text layout the painter draws.
	public static FormattedText Format(string text, ShotStyle style, double fontSize, Brush? brush = null)
	{
		// A non-finite size falls back to 20, and others are clamped to 1..10000, within the range
		// FormattedText accepts.
		var size = double.IsFinite(fontSize) ? Math.Clamp(fontSize, 1, 10000) : 20;
		// Empty text is laid out as a space so it still has a line height.
		var source = string.IsNullOrEmpty(text) ? " " : text;
		var formatted = new FormattedText(
			source,
			CultureInfo.CurrentUICulture,
			FlowDirection.LeftToRight,
			new Typeface(Font(style), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
			size,
			brush ?? Brushes.Black,
			1.0)
		{
			TextAlignment = style.TextAlign switch
			{
				ShotTextAlign.Center => TextAlignment.Center,
				ShotTextAlign.Right => TextAlignment.Right,
				_ => TextAlignment.Left,
			},
			LineHeight = size * 1.25,
			Trimming = TextTrimming.None,
		};
		return formatted;
	}

	public static Size Measure(string text, ShotStyle style, double fontSize, double? wrapWidth = null)
	{
		var formatted = Format(text, style, fontSize);
		if (wrapWidth is { } w && double.IsFinite(w) && w > 0)
		{
			formatted.MaxTextWidth = w;
			return new Size(w, formatted.Height);
		}

		// The width has a floor of half the font size, so empty text keeps a visible caret width.
		return new Size(Math.Max(formatted.WidthIncludingTrailingWhitespace, fontSize * 0.5), formatted.Height);
	}

	private static void DrawText(DrawingContext dc, ShotElement e, Box box)
	{
		var formatted = Format(e.Text, e.Style, e.FontSize, Solid(e.Style.Stroke));
		// A fixed-width block wraps its text to the box; otherwise the width never drops below
		// the text's own, so nothing wraps.
		formatted.MaxTextWidth = e.FixedWidth
			? Math.Max(1, box.Width)
			: Math.Max(Math.Max(1, box.Width), formatted.WidthIncludingTrailingWhitespace);
		dc.DrawText(formatted, new Point(box.X, box.Y));
	}

	private static void DrawStep(DrawingContext dc, ShotElement e, Box box, PaintContext context)
	{
		var radius = Math.Min(box.Width, box.Height) / 2;
		var center = box.Center;
		dc.DrawEllipse(Solid(e.Style.Stroke), null, P(center), radius, radius);
		// The ring is a band just inside the disc's edge, at most half the radius wide.
		if (!e.Style.StepRing.IsTransparent && e.Style.StepRingWidth > 0)
		{
			var width = Math.Min(e.Style.StepRingWidth, radius / 2);
			// The radius is brought in by half the pen width so the band stays inside the disc.
			dc.DrawEllipse(null, new Pen(Solid(e.Style.StepRing), width), P(center), radius - width / 2, radius - width / 2);
		}

		var label = context.StepNumber(e.Id).ToString(CultureInfo.InvariantCulture);
		// With no ink colour set, the label picks black or white from the disc's Rec. 601 luma,
		// switching to black above 160.
		var ink = !e.Style.StepInk.IsTransparent
			? Solid(e.Style.StepInk)
			: e.Style.Stroke.R * 0.299 + e.Style.Stroke.G * 0.587 + e.Style.Stroke.B * 0.114 > 160
				? Brushes.Black
				: Brushes.White;
		// The label is always left-aligned and centred by its measured width, so the style's
		// alignment can't shift it.
		var formatted = Format(label, e.Style with { TextAlign = ShotTextAlign.Left }, radius * 1.1, ink);
		dc.DrawText(formatted,
			new Point(center.X - formatted.WidthIncludingTrailingWhitespace / 2, center.Y - formatted.Height / 2));
	}

	/// An image element: the previewed picture when one is set for its file, otherwise the level
	/// matching the zoom; a missing file draws a gray placeholder.
	private static void DrawImageElement(DrawingContext dc, ShotElement e, Box box, PaintContext context, int? level = null)
	{
		var file = context.Scene.FileOf(e);
		if (file is null)
		{
			dc.DrawRectangle(Missing, null, R(box));
			return;
		}

		var waiting = false;
		var image = context.Preview is { } preview && preview.Id == file.Id
			? preview.Image
			: level is not null || context.Decoded is null
				? FullImage(file, level ?? ShotImages.LevelFor(e, file, context.Zoom), out waiting)
				: ScreenImage(e, file, context, context.Decoded, out waiting);
		if (image is null)
		{
			// An image still waiting for its decode draws nothing rather than the placeholder.
			if (!waiting) dc.DrawRectangle(Missing, null, R(box));
			return;
		}

		var crop = ShotGeometry.ImageCrop(e, file);
		// The scale is box units per source pixel on each axis. The full image is offset by the
		// crop origin, so only the cropped part lands on the box.
		var scaleX = box.Width / Math.Max(1e-9, crop.Width);
		var scaleY = box.Height / Math.Max(1e-9, crop.Height);
		var rect = new Rect(box.X - crop.X * scaleX, box.Y - crop.Y * scaleY, file.Width * scaleX, file.Height * scaleY);
		if (e.Crop is null) dc.DrawImage(image, rect);
		else
		{
			dc.PushClip(Frozen(new RectangleGeometry(R(box))));
			dc.DrawImage(image, rect);
			dc.Pop();
		}
	}

	/// The requested level straight from the image store; never waits.
	private static BitmapSource? FullImage(ShotImageFile file, int level, out bool waiting)
	{
		waiting = false;
		return ShotImages.Get(file, level);
	}

	/// The level for the screen zoom: a freshly decoded one when it matches, otherwise the nearest
	/// ready one; while that is still waiting, the picture last shown for the element.
	private static BitmapSource? ScreenImage(ShotElement e, ShotImageFile file, PaintContext context, Action<string, int, BitmapSource> ready, out bool waiting)
	{
		var level = ShotImages.LevelFor(e, file, context.Zoom);
		BitmapSource? image;
		if (context.Fresh is { } fresh && fresh.Id == file.Id && fresh.Level == level)
		{
			image = fresh.Image;
			waiting = false;
		}
		else
			(image, waiting) = ShotImages.Near(file, level, ready);

		// While the level is still decoding, the picture last shown for this element is drawn
		// instead, avoiding a flash of the placeholder.
		if (image is null && waiting && context.Held.TryGetValue(e.Id, out var held) && held.Id == file.Id) return held.Image;
		if (image is not null) context.Held[e.Id] = (file.Id, image);
		return image;
	}

	/// The image's pixels outside its crop, at the given opacity, so the canvas shows what the
	/// crop removes.
	public static void DrawImageOutsideCrop(DrawingContext dc, ShotElement e, ShotScene scene, double opacity, double zoom, Action<string, int, BitmapSource>? ready)
	{
		var file = scene.FileOf(e);
		if (file is null) return;
		var level = ShotImages.LevelFor(e, file, zoom);
		var image = ready is null ? ShotImages.Get(file, level) : ShotImages.Near(file, level, ready).Image;
		if (image is null) return;
		var box = ShotGeometry.Bounds(e);
		var rect = ImageRect(e, file, box);
		var pushed = 0;
		if (e.Angle != 0)
		{
			dc.PushTransform(Frozen(new RotateTransform(e.Angle * 180 / Math.PI, box.Center.X, box.Center.Y)));
			pushed++;
		}

		// The exclude clip leaves the image's rectangle minus the element box, so only the
		// cropped-away part shows.
		dc.PushClip(Frozen(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(rect), new RectangleGeometry(R(box)))));
		dc.PushOpacity(opacity);
		dc.DrawImage(image, rect);
		dc.Pop();
		dc.Pop();
		for (var i = 0; i < pushed; i++) dc.Pop();
	}

	/// An image's rectangle within its rendered box, the picture scaled up past the box by the
	/// drawn share of its crop, each axis by its own crop extent.
	public static Rect ImageRect(ShotElement e, ShotImageFile file, Box box)
	{
		var crop = ShotGeometry.ImageCrop(e, file);
		var scaleX = box.Width / Math.Max(1e-9, crop.Width);
		var scaleY = box.Height / Math.Max(1e-9, crop.Height);
		return new Rect(box.X - crop.X * scaleX, box.Y - crop.Y * scaleY, file.Width * scaleX, file.Height * scaleY);
	}

	/// An image element's own picture at source resolution: an unrotated, unscaled crop is cut
	/// straight from the full level; anything else renders rotated into its oriented bounds,
	/// shrunk uniformly only to stay under the 32768-pixel edge and the pixel cap.
	public static BitmapSource? RenderImage(ShotElement e, ShotScene scene)
	{
		if (e.IsImage && scene.FileOf(e) is { } file && ShotImages.Get(file, 0) is { } source)
		{
			var crop = ShotGeometry.ImageCrop(e, file);
			// The source scale is the number of source pixels per element unit, taken from the
			// denser axis so neither axis loses resolution.
			var sourceScale = Math.Max(crop.Width / Math.Max(1e-9, e.Width), crop.Height / Math.Max(1e-9, e.Height));
			var drawnWidth = e.Width * sourceScale;
			var drawnHeight = e.Height * sourceScale;
			var cosine = Math.Abs(Math.Cos(e.Angle));
			var sine = Math.Abs(Math.Sin(e.Angle));
			var width = drawnWidth * cosine + drawnHeight * sine;
			var height = drawnWidth * sine + drawnHeight * cosine;
			// 32768 is the largest edge allowed, and 268,435,456 is 16384 squared, the pixel cap.
			// The fit takes the stricter of the two and never enlarges.
			var fit = Math.Min(1, Math.Min(32768 / Math.Max(width, height), Math.Sqrt(268_435_456 / Math.Max(1, width * height))));
			// Only an unrotated, unflipped element drawn at exactly its crop's pixel size can be
			// cut without resampling.
			if (Math.Abs(Math.Sin(e.Angle)) < 1e-9 && Math.Cos(e.Angle) > 0 && fit >= 1 && Math.Abs(drawnWidth - crop.Width) < 0.5 && Math.Abs(drawnHeight - crop.Height) < 0.5)
			{
				var x = Math.Clamp((int)Math.Round(crop.X), 0, source.PixelWidth - 1);
				var y = Math.Clamp((int)Math.Round(crop.Y), 0, source.PixelHeight - 1);
				var w = Math.Clamp((int)Math.Round(crop.Width), 1, source.PixelWidth - x);
				var h = Math.Clamp((int)Math.Round(crop.Height), 1, source.PixelHeight - y);
				// A crop covering the whole image returns the source itself, with no
				// CroppedBitmap.
				if (x == 0 && y == 0 && w == source.PixelWidth && h == source.PixelHeight) return source;
				var cropped = new CroppedBitmap(source, new Int32Rect(x, y, w, h));
				cropped.Freeze();
				return cropped;
			}

			drawnWidth *= fit;
			drawnHeight *= fit;
			var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * fit - 1e-6));
			var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * fit - 1e-6));
			var imageScaleX = drawnWidth / Math.Max(1e-9, crop.Width);
			var imageScaleY = drawnHeight / Math.Max(1e-9, crop.Height);
			var visual = new DrawingVisual();
			RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
			using (var dc = visual.RenderOpen())
			{
				// Drawing is centred in the target and rotated about that centre, so the rotated
				// picture fills its oriented bounds.
				dc.PushTransform(new TranslateTransform(pixelWidth / 2.0, pixelHeight / 2.0));
				dc.PushTransform(new RotateTransform(e.Angle * 180 / Math.PI));
				dc.PushClip(new RectangleGeometry(new Rect(-drawnWidth / 2, -drawnHeight / 2, drawnWidth, drawnHeight)));
				dc.DrawImage(source, new Rect(-drawnWidth / 2 - crop.X * imageScaleX, -drawnHeight / 2 - crop.Y * imageScaleY, file.Width * imageScaleX, file.Height * imageScaleY));
				dc.Pop();
				dc.Pop();
				dc.Pop();
			}

			var target = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
			target.Render(visual);
			target.Freeze();
			return target;
		}

		return null;
	}

	/// The part of an image element's rendered picture that falls inside a view; null when the
	/// two don't overlap or the picture is unavailable.
	public static BitmapSource? RenderImage(ShotElement e, ShotScene scene, Box view)
	{
		var painted = ShotGeometry.RotatedBounds(e);
		var clippedLeft = Math.Max(painted.X, view.X);
		var clippedTop = Math.Max(painted.Y, view.Y);
		var clippedRight = Math.Min(painted.Right, view.Right);
		var clippedBottom = Math.Min(painted.Bottom, view.Bottom);
		if (clippedRight <= clippedLeft || clippedBottom <= clippedTop || RenderImage(e, scene) is not { } full) return null;
		// The full picture spans the element's rotated bounds, so pixels per unit map view
		// coordinates into it.
		var pixelsX = full.PixelWidth / Math.Max(1e-9, painted.Width);
		var pixelsY = full.PixelHeight / Math.Max(1e-9, painted.Height);
		var x = Math.Clamp((int)Math.Round((clippedLeft - painted.X) * pixelsX), 0, full.PixelWidth - 1);
		var y = Math.Clamp((int)Math.Round((clippedTop - painted.Y) * pixelsY), 0, full.PixelHeight - 1);
		var width = Math.Clamp((int)Math.Round((clippedRight - clippedLeft) * pixelsX), 1, full.PixelWidth - x);
		var height = Math.Clamp((int)Math.Round((clippedBottom - clippedTop) * pixelsY), 1, full.PixelHeight - y);
		if (x == 0 && y == 0 && width == full.PixelWidth && height == full.PixelHeight) return full;
		var cropped = new CroppedBitmap(full, new Int32Rect(x, y, width, height));
		cropped.Freeze();
		return cropped;
	}

	// ---- masks, transparency, export ------------------------------------------------------

	/// A mosaic applies its effect to the base image beneath the element, cached per element until
	/// its effect, strength or area changes.
	private static void DrawMosaic(DrawingContext dc, ShotElement e, Box box, PaintContext context)
	{
		var baseImage = context.Base;
		if (baseImage is null || context.Scene.BaseCleared)
		{
			if (context.Scene.IsBoard || context.Scene.BaseCleared)
			{
				DrawBoardMosaic(dc, e, box, context);
				return;
			}

			dc.DrawRectangle(Solid(new ShotColor(0x80808080)), null, R(box));
			return;
		}

		// The area is the box snapped outward to whole pixels and clamped to the base image,
		// because CroppedBitmap takes integer rectangles.
		var area = new Box(Math.Floor(Math.Max(0, box.X)), Math.Floor(Math.Max(0, box.Y)), 0, 0);
		area = area with { Width = Math.Min(baseImage.PixelWidth, Math.Ceiling(box.Right)) - area.X };
		area = area with { Height = Math.Min(baseImage.PixelHeight, Math.Ceiling(box.Bottom)) - area.Y };
		if (area.Width < 1 || area.Height < 1) return;

		if (!context.Effects.TryGetValue(e.Id, out var cached)
			|| cached.Effect != e.Style.Effect || cached.Strength != e.Style.EffectStrength || cached.Area != area)
		{
			// The cache stores the effect, strength and area it was built for. Changing any of
			// them rebuilds it, and the stamp is 0 because the base picture never changes here.
			cached = (e.Style.Effect, e.Style.EffectStrength, area, 0, EffectImage(baseImage, new Int32Rect((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height), e.Style.Effect, e.Style.EffectStrength));
			context.Effects[e.Id] = cached;
		}

		dc.PushClip(Frozen(new RectangleGeometry(R(box))));
		dc.DrawImage(cached.Source!, R(area));
		dc.Pop();
	}

	/// A mosaic over a board: the background and the images below the element rasterized into
	/// one layer, the effect applied to it, clipped back to the drawn box.
	private static void DrawBoardMosaic(DrawingContext dc, ShotElement e, Box box, PaintContext context)
	{
		var scene = context.Scene;
		var area = new Box(Math.Floor(box.X), Math.Floor(box.Y), 0, 0);
		area = area with { Width = Math.Ceiling(box.Right) - area.X };
		area = area with { Height = Math.Ceiling(box.Bottom) - area.Y };
		if (area.Width < 1 || area.Height < 1) return;
		// Past the budget a plain overlay stands in for the effect.
		if (area.Width * area.Height > MaxMosaicPixels)
		{
			dc.DrawRectangle(Solid(new ShotColor(0x80808080)), null, R(box));
			return;
		}

		var index = scene.IndexOf(e.Id);
		var below = new List<ShotElement>();
		// The stamp mixes the background colour with every image below that overlaps the area. Any
		// change to them rebuilds the composite.
		long stamp = scene.Background?.Argb ?? 0u;
		// An element not found in the scene treats every element as below it.
		for (var i = 0; i < (index < 0 ? scene.Elements.Length : index); i++)
		{
			var other = scene.Elements[i];
			if (!other.IsImage) continue;
			if (!ShotGeometry.RotatedBounds(other).Intersects(area)) continue;
			below.Add(other);
			stamp = stamp * 31 + HashCode.Combine(other.Id, other.FileId, other.X, other.Y, other.Width, other.Height, other.Angle, HashCode.Combine(other.Crop, other.Style.Opacity, other.Version));
		}

		if (!context.Effects.TryGetValue(e.Id, out var cached)
			|| cached.Effect != e.Style.Effect || cached.Strength != e.Style.EffectStrength || cached.Area != area || cached.Stamp != stamp)
		{
			var width = (int)area.Width;
			var height = (int)area.Height;
			var composite = RenderLayer(width, height, new Vector(area.X, area.Y), 1, layer =>
			{
				if (scene.Background is { } color && !color.IsTransparent) layer.DrawRectangle(Solid(color), null, R(area));
				foreach (var other in below)
				{
					var bounds = ShotGeometry.Bounds(other);
					var pushed = 0;
					if (other.Style.Opacity < 100) { layer.PushOpacity(other.Style.Opacity / 100.0); pushed++; }
					if (other.Angle != 0)
					{
						layer.PushTransform(Frozen(new RotateTransform(other.Angle * 180 / Math.PI, bounds.Center.X, bounds.Center.Y)));
						pushed++;
					}

					// Level 0 is passed so the composite samples full-resolution pixels regardless
					// of the screen zoom.
					DrawImageElement(layer, other, bounds, context, 0);
					for (var i = 0; i < pushed; i++) layer.Pop();
				}
			});
			composite.Freeze();
			cached = (e.Style.Effect, e.Style.EffectStrength, area, stamp, EffectImage(composite, new Int32Rect(0, 0, width, height), e.Style.Effect, e.Style.EffectStrength));
			context.Effects[e.Id] = cached;
		}

		dc.PushClip(Frozen(new RectangleGeometry(R(box))));
		dc.DrawImage(cached.Source!, R(area));
		dc.Pop();
	}

	/// The effect applied to a region of a bitmap: the region is scaled down by the strength and
	/// back up, nearest-neighbour for a mosaic and bilinear otherwise, the bilinear rows in
	/// parallel.
	private static ImageSource EffectImage(BitmapSource source, Int32Rect rect, ShotEffect effect, double strength)
	{
		var width = rect.Width;
		var height = rect.Height;
		var raw = new FormatConvertedBitmap(new CroppedBitmap(source, rect), PixelFormats.Bgra32, null, 0);
		// The cell is at least 2 pixels. A strength of 10 over 95 pixels reduces to ceil(9.5) = 10
		// samples.
		var cell = Math.Max(2, strength);
		var samplesX = Math.Max(1, (int)Math.Ceiling(width / cell));
		var samplesY = Math.Max(1, (int)Math.Ceiling(height / cell));
		BitmapSource reduced = samplesX != width || samplesY != height
			? new TransformedBitmap(raw, new ScaleTransform((double)samplesX / width, (double)samplesY / height))
			: raw;
		var sw = reduced.PixelWidth;
		var sh = reduced.PixelHeight;
		var src = new byte[sw * sh * 4];
		reduced.CopyPixels(src, sw * 4, 0);
		var dst = new byte[width * height * 4];
		if (effect == ShotEffect.Mosaic)
		{
			var sx = new int[width];
			// Each output column maps to the reduced column x * sw / width, giving blocks of equal
			// colour.
			for (var x = 0; x < width; x++) sx[x] = Math.Min(sw - 1, x * sw / width) * 4;
			for (var y = 0; y < height; y++)
			{
				var row = Math.Min(sh - 1, y * sh / height) * sw * 4;
				var o = y * width * 4;
				for (var x = 0; x < width; x++)
				{
					var s = row + sx[x];
					dst[o] = src[s];
					dst[o + 1] = src[s + 1];
					dst[o + 2] = src[s + 2];
					// Alpha is forced opaque, so the effect never shows what lies beneath it.
					dst[o + 3] = 255;
					o += 4;
				}
			}
		}
		else
		{
			var left = new int[width];
			var right = new int[width];
			var weight = new double[width];
			for (var x = 0; x < width; x++)
			{
				// The pixel-centre mapping lines up sample centres, and clamping keeps the edges
				// from reading outside.
				var sample = Math.Clamp((x + 0.5) * sw / width - 0.5, 0, sw - 1);
				left[x] = (int)sample;
				right[x] = Math.Min(sw - 1, left[x] + 1);
				weight[x] = sample - left[x];
			}
			// Each row writes only its own slice of dst, so the rows can fill in parallel.
			Parallel.For(0, height, y =>
			{
				var fy = Math.Clamp((y + 0.5) * sh / height - 0.5, 0, sh - 1);
				var top = (int)fy;
				var bottom = Math.Min(sh - 1, top + 1);
				var o = y * width * 4;
				var wy = fy - top;
				for (var x = 0; x < width; x++)
				{
					var l = left[x];
					var r = right[x];
					var wx = weight[x];
					for (var c = 0; c < 3; c++)
					{
						var a = src[(top * sw + l) * 4 + c] * (1 - wx) + src[(top * sw + r) * 4 + c] * wx;
						var b = src[(bottom * sw + l) * 4 + c] * (1 - wx) + src[(bottom * sw + r) * 4 + c] * wx;
						dst[o + c] = (byte)Math.Round(a * (1 - wy) + b * wy);
					}

					dst[o + 3] = 255;
					o += 4;
				}
			});
		}

		var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
		bitmap.WritePixels(new Int32Rect(0, 0, width, height), dst, width * 4, 0);
		bitmap.Freeze();
		return bitmap;
	}

	// ---- whole-scene rendering ------------------------------------------------------------

	/// The whole scene into one image: the base picture behind the elements, or on a board the
	/// elements alone on the background color. `scale` shrinks a board result only.
	public static BitmapSource Render(ShotScene scene, BitmapSource? baseImage, PaintContext? context = null, double scale = 1)
	{
		context ??= new PaintContext(baseImage, scene);
		context.Scene = scene;
		var zoom = context.Zoom;
		var decoded = context.Decoded;
		// Clearing Decoded makes image elements read full levels synchronously instead of asking
		// for asynchronous decodes.
		context.Decoded = null;
		// A zero zoom picks full resolution levels for export. Only a board render shrunk below 1
		// passes its scale down as zoom.
		context.Zoom = baseImage is null && scale is > 0 and < 1 ? scale : 0;
		try
		{
			return RenderCore(scene, baseImage, context, scale);
		}
		finally
		{
			// The caller's zoom and decode callback are restored even when rendering throws, since
			// the context may be shared with the editor.
			context.Zoom = zoom;
			context.Decoded = decoded;
		}
	}

	/// The largest scale at which a frame's pixel count fits a budget, never above native.
	public static double FitScale(Box frame, double maxPixels) => Math.Min(1, Math.Sqrt(maxPixels / Math.Max(1.0, frame.Width * frame.Height)));

	/// The scale to render a detail crop at: the highest source resolution among its images,
	/// capped so both edges stay within 32768 pixels and the pixel count within
	/// DetailMaxPixels, and never below native.
	public static double DetailScale(ShotScene scene, IEnumerable<ShotElement> parts, double width, double height)
	{
		var scale = 1.0;
		foreach (var e in parts)
			if (e.IsImage && scene.FileOf(e) is { } file && e.Width > 0 && e.Height > 0)
				scale = Math.Max(scale, Math.Max((e.Crop?.Width ?? file.Width) / e.Width, (e.Crop?.Height ?? file.Height) / e.Height));
		// The edge cap keeps each side at or below 32768 pixels.
		scale = Math.Min(scale, Math.Min(32768 / width, 32768 / height));
		scale = Math.Min(scale, Math.Sqrt(DetailMaxPixels / (width * height)));
		// The floor of 1 is applied last, so a frame too big for the caps still renders at native
		// scale, past the budget.
		return Math.Max(1, scale);
	}

	/// The elements overlapping the frame, rendered into a frame-sized bitmap at the given scale.
	public static BitmapSource RenderDetail(ShotScene scene, Box frame, double scale)
	{
		var width = Math.Max(1, (int)Math.Ceiling(frame.Width * scale - 1e-6));
		var height = Math.Max(1, (int)Math.Ceiling(frame.Height * scale - 1e-6));
		var context = new PaintContext(null, scene) { Zoom = 0 };
		var visual = new DrawingVisual();
		using (var dc = visual.RenderOpen())
		{
			dc.PushTransform(new ScaleTransform(scale, scale));
			dc.PushTransform(new TranslateTransform(-frame.X, -frame.Y));
			DrawInFrame(dc, scene, frame, context);
			dc.Pop();
			dc.Pop();
		}

		var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
		target.Render(visual);
		target.Freeze();
		return target;
	}

	/// The elements overlapping the frame, in paint order.
	private static void DrawInFrame(DrawingContext dc, ShotScene scene, Box frame, PaintContext context)
	{
		foreach (var e in scene.Elements)
			if (frame.Intersects(ShotGeometry.PaintBounds(e).Inflate(2)))
				Draw(dc, e, context);
	}

	/// Renders the frame. A board draws its background and elements as one scaled layer. Over a
	/// base picture that matches the scene and a frame on whole pixels, the base pixels are
	/// copied exactly (masked by the scene's base mask) and the drawn elements composited over
	/// them; otherwise base and elements render together as one layer.
	private static BitmapSource RenderCore(ShotScene scene, BitmapSource? baseImage, PaintContext context, double scale)
	{
		var frame = scene.Frame;
		var shapes = new DrawingGroup();
		using (var layer = shapes.Open())
			DrawInFrame(layer, scene, frame, context);
		if (baseImage is null)
		{
			scale = scale > 0 && double.IsFinite(scale) ? Math.Min(1, scale) : 1;
			var width = Math.Max(1, (int)Math.Ceiling(frame.Width * scale - 1e-6));
			var height = Math.Max(1, (int)Math.Ceiling(frame.Height * scale - 1e-6));
			var target = RenderLayer(width, height, new Vector(frame.X, frame.Y), scale, dc =>
			{
				if (scene.Background is { } color && !color.IsTransparent) dc.DrawRectangle(Solid(color), null, R(frame));
				dc.DrawDrawing(shapes);
			});
			target.Freeze();
			return target;
		}

		var w = Math.Max(1, (int)Math.Round(frame.Width));
		var h = Math.Max(1, (int)Math.Round(frame.Height));
		// A base picture whose size differs from the scene's, or a frame off whole pixel
		// coordinates, renders base and drawing together as one layer.
		if (baseImage.PixelWidth != scene.BaseWidth || baseImage.PixelHeight != scene.BaseHeight ||
			frame.X != Math.Floor(frame.X) || frame.Y != Math.Floor(frame.Y))
		{
			var picture = RenderLayer(w, h, new Vector(frame.X, frame.Y), 1, dc =>
			{
				DrawBase(dc, baseImage, scene);
				dc.DrawDrawing(shapes);
			});
			picture.Freeze();
			return picture;
		}

		var fullLeft = (int)frame.X;
		var fullTop = (int)frame.Y;
		// The base pixels are copied without resampling, so the base keeps exact pixel values in
		// the export.
		var pixels = BasePixels(baseImage, fullLeft, fullTop, w, h);
		var baseMask = scene.BaseMask;
		if (baseMask is not null) MaskPixels(pixels, fullLeft, fullTop, w, h, baseImage, scene, baseMask);
		var content = shapes.Bounds;
		if (!content.IsEmpty)
		{
			// The drawn layer covers the drawing's bounds plus two pixels of antialiasing.
			var left = Math.Max(0, (int)Math.Floor(content.Left - fullLeft) - 2);
			var top = Math.Max(0, (int)Math.Floor(content.Top - fullTop) - 2);
			var right = Math.Min(w, (int)Math.Ceiling(content.Right - fullLeft) + 2);
			var bottom = Math.Min(h, (int)Math.Ceiling(content.Bottom - fullTop) + 2);
			if (right > left && bottom > top)
			{
				var tempWidth = right - left;
				var tempHeight = bottom - top;
				var temp = RenderLayer(tempWidth, tempHeight, new Vector(fullLeft + left, fullTop + top), 1, dc => dc.DrawDrawing(shapes));
				var over = new uint[tempWidth * tempHeight];
				temp.CopyPixels(over, tempWidth * 4, 0);
				Composite(pixels, w, over, tempWidth, tempHeight, left, top);
			}
		}

		var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, pixels, w * 4);
		bitmap.Freeze();
		return bitmap;
	}

	private static RenderTargetBitmap RenderLayer(int width, int height, Vector origin, double scale, Action<DrawingContext> paint)
	{
		var visual = new DrawingVisual();
		using (var dc = visual.RenderOpen())
		{
			// The scale is applied outside the translation, so origin coordinates are in scene
			// units before scaling.
			if (scale != 1) dc.PushTransform(new ScaleTransform(scale, scale));
			dc.PushTransform(new TranslateTransform(-origin.X, -origin.Y));
			paint(dc);
			dc.Pop();
			if (scale != 1) dc.Pop();
		}

		var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
		bitmap.Render(visual);
		return bitmap;
	}

	/// Replaces the part of the region that the mask rings' bounds reach with the base picture
	/// rendered through its mask.
	private static void MaskPixels(uint[] pixels, int left, int top, int width, int height, BitmapSource baseImage, ShotScene scene, Vec2[][] mask)
	{
		var minX = double.MaxValue;
		var minY = double.MaxValue;
		var maxX = double.MinValue;
		var maxY = double.MinValue;
		foreach (var ring in mask)
			foreach (var a in ring)
			{
				minX = Math.Min(minX, a.X);
				minY = Math.Min(minY, a.Y);
				maxX = Math.Max(maxX, a.X);
				maxY = Math.Max(maxY, a.Y);
			}
		// Rings with no points leave minX above maxX, and then nothing is replaced.
		if (minX > maxX) return;
		var pad = 2;
		// The replaced region is the mask rings' bounds, padded 2 pixels for antialiasing and
		// clamped to the frame. Pixels outside the mask there become transparent.
		var outLeft = Math.Max(left, (int)Math.Floor(Math.Max(minX, left)) - pad);
		var outTop = Math.Max(top, (int)Math.Floor(Math.Max(minY, top)) - pad);
		var outRight = Math.Min(left + width, (int)Math.Ceiling(Math.Min(maxX, left + width)) + pad);
		var outBottom = Math.Min(top + height, (int)Math.Ceiling(Math.Min(maxY, top + height)) + pad);
		if (outRight <= outLeft || outBottom <= outTop) return;
		var tempWidth = outRight - outLeft;
		var tempHeight = outBottom - outTop;
		var temp = RenderLayer(tempWidth, tempHeight, new Vector(outLeft, outTop), 1, dc => DrawBase(dc, baseImage, scene));
		var tempPixels = new uint[tempWidth * tempHeight];
		temp.CopyPixels(tempPixels, tempWidth * 4, 0);
		for (var y = 0; y < tempHeight; y++)
			Array.Copy(tempPixels, y * tempWidth, pixels, (outTop - top + y) * width + (outLeft - left), tempWidth);
	}

	/// A region of the base image's pixels as Pbgra32, left transparent where the region runs
	/// past the image.
	private static uint[] BasePixels(BitmapSource baseImage, int left, int top, int width, int height)
	{
		var pixels = new uint[width * height];
		// Pixels are read as Pbgra32 so they match the premultiplied RenderTargetBitmap layers
		// composited over them.
		var image = baseImage.Format == PixelFormats.Pbgra32 ? baseImage : new FormatConvertedBitmap(baseImage, PixelFormats.Pbgra32, null, 0);
		var x0 = Math.Max(0, left);
		var y0 = Math.Max(0, top);
		var x1 = Math.Min(image.PixelWidth, left + width);
		var y1 = Math.Min(image.PixelHeight, top + height);
		if (x1 <= x0 || y1 <= y0) return pixels;
		var rect = new Int32Rect(x0, y0, x1 - x0, y1 - y0);
		// A region wholly inside the image copies straight into the result; otherwise rows are
		// placed at an offset, leaving the overhang zero, which is transparent.
		if (x0 == left && y0 == top && rect.Width == width && rect.Height == height)
		{
			image.CopyPixels(rect, pixels, width * 4, 0);
			return pixels;
		}

		var region = new uint[rect.Width * rect.Height];
		image.CopyPixels(rect, region, rect.Width * 4, 0);
		for (var y = 0; y < rect.Height; y++)
			Array.Copy(region, y * rect.Width, pixels, (y0 - top + y) * width + (x0 - left), rect.Width);
		return pixels;
	}

	private static void Composite(uint[] target, int targetWidth, uint[] over, int width, int height, int left, int top)
	{
		for (var row = 0; row < height; row++)
		{
			var o = (top + row) * targetWidth + left;
			var s = row * width;
			for (var x = 0; x < width; x++)
			{
				var p = over[s + x];
				// A fully transparent overlay pixel leaves the target unchanged, so it is skipped.
				if (p == 0) continue;
				// Pbgra32 is premultiplied, so a source-over blend is the overlay's channel plus
				// the target's channel scaled by 255 minus the overlay alpha; alpha blends by the
				// same rule as the colours.
				var alpha = p >> 24;
				// An opaque overlay pixel replaces the target outright.
				if (alpha == 255) { target[o + x] = p; continue; }
				var keep = 255 - alpha;
				var b = target[o + x];
				uint blended = 0;
				for (var k = 0; k < 32; k += 8)
				{
					// (term + (term >> 8)) >> 8 with the added 128 is a rounded division by 255
					// without a divide, e.g. 200 * 100 = 20000 gives 78, as 20000 / 255 = 78.4
					// does.
					var term = ((b >> k) & 255) * keep + 128;
					blended |= (((p >> k) & 255) + ((term + (term >> 8)) >> 8)) << k;
				}

				target[o + x] = blended;
			}
		}
	}

	// ---- PNG IO ---------------------------------------------------------------------------

	public static byte[] EncodePng(BitmapSource image)
	{
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(image));
		using var stream = new MemoryStream();
		encoder.Save(stream);
		return stream.ToArray();
	}

	public static BitmapSource DecodePng(byte[] png)
	{
		var image = new BitmapImage();
		image.BeginInit();
		// OnLoad reads the stream fully during EndInit, so the image doesn't depend on the stream
		// after that and can be frozen.
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
		image.StreamSource = new MemoryStream(png, false);
		image.EndInit();
		image.Freeze();
		return image;
	}

	// ---- small helpers --------------------------------------------------------------------

	private static T Frozen<T>(T freezable) where T : Freezable
	{
		freezable.Freeze();
		return freezable;
	}

	internal static Point P(Vec2 v) => new(v.X, v.Y);

	/// <summary>
	/// Negative widths clamp to zero, since Rect rejects them.
	/// </summary>
	internal static Rect R(Box b) => new(b.X, b.Y, Math.Max(0, b.Width), Math.Max(0, b.Height));

	private static readonly SolidColorBrush Missing = Frozen(new SolidColorBrush(Color.FromArgb(96, 128, 128, 128)));
}
