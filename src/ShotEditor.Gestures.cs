/*
 * Mouse-drag gestures for the shot editor. Each Gesture subclass gets Move calls during a drag,
 * then End with a cancel flag, then Finished. Each one changes editor state (the selection area or
 * the crop draft) or the session scene. Area and lasso gestures in Replace mode overwrite the
 * editor's area as the drag goes; in the other modes they keep a draft and merge it on End. Shape
 * and line gestures add one element on the first Move and replace it by id on later moves, through
 * session.Do with ShotCapture.Eventually. The frozen pens, brushes, regexes and icon geometry
 * shared with other editor code are also declared here.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace EVRARO.Shot;

/// <summary>Scene edits for one canvas, above editable <see cref="ShotSession"/>.</summary>
public sealed partial class ShotEditor {
	static readonly Pen MarkBack = FreezePen(new Pen(Brushes.Black, 3));
	static readonly Pen MarkFront = FreezePen(new Pen(Brushes.White, 1));
	static readonly Pen AntsBack = FreezePen(new Pen(Brushes.Black, 1));
	static readonly Pen CropGridPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(176, 255, 255, 255))), 1));
	static readonly Pen CropBorderPen = Freeze(new Pen(Brushes.White, 1));
	static readonly Pen CropGripPen = Freeze(new Pen(Brushes.White, 4));
	static readonly SolidColorBrush CropLabelBack = Freeze(new SolidColorBrush(Color.FromArgb(208, 32, 32, 32)));
	static readonly Random Seeds = new();

	/// <summary>
	/// Rectangular area selection. Mode decides whether the box replaces the area or is later
	/// merged into it with CombineArea.
	/// </summary>
	class AreaGesture(AreaMode mode) : Gesture {
		public readonly AreaMode Mode = mode;
		/// <summary>
		/// When set, a cancelled Replace drag restores this area, rings and inversion through
		/// PutArea.
		/// </summary>
		public (Box From, Vec2[][] Rings, bool Inverted)? Before;
		public Box? Draft;
		ImmutableHashSet<string>? _taken;
		Vec2? _last;
		/// <summary>
		/// These start true when the mode was chosen with Shift or Alt. Move ANDs them with the
		/// live key state, so once a key is released they stay false. Only a new press then squares
		/// or centres the box; for example, Add mode started with Shift held draws freely until
		/// Shift is pressed again.
		/// </summary>
		bool _shiftHeld = mode is AreaMode.Add or AreaMode.Intersect;
		bool _altHeld = mode is AreaMode.Subtract or AreaMode.Intersect;

		/// <summary>
		/// Rounds both ends of the box to whole units.
		/// </summary>
		static Vec2 Snap(Vec2 at) => new(Math.Round(at.X), Math.Round(at.Y));

		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			var modifiers = Keyboard.Modifiers;
			bool shift = modifiers.HasFlag(ModifierKeys.Shift), alt = modifiers.HasFlag(ModifierKeys.Alt);
			_shiftHeld &= shift;
			_altHeld &= alt;
			// On the first Move of a Replace drag, the current area is saved before it is
			// overwritten.
			if (_last == null && Mode == AreaMode.Replace) editor.RememberArea();
			// Holding Space moves Start by the pointer delta, which moves the whole box instead of
			// resizing it.
			if (_last is { } prev && Keyboard.IsKeyDown(Key.Space))
				Start += at - prev;
			_last = at;
			var corner = at;
			if (shift && !_shiftHeld) {
				// Squares the box on the larger side: Start (10,10) and pointer (40,20) give d =
				// 30 and corner (40,40).
				var d = Math.Max(Math.Abs(at.X - Start.X), Math.Abs(at.Y - Start.Y));
				corner = new Vec2(Start.X + Math.Sign(at.X - Start.X) * d, Start.Y + Math.Sign(at.Y - Start.Y) * d);
			}
			// With a new Alt press, Start is the centre and the opposite corner is mirrored: Start
			// (10,10) and corner (40,40) give (-20,-20).
			var box = Box.FromPoints(Snap(alt && !_altHeld ? new Vec2(2 * Start.X - corner.X, 2 * Start.Y - corner.Y) : Start), Snap(corner));
			// The box is clipped to the scene's area limit; with no session it becomes null.
			Box? capped = editor.Session is { } s ? Clip(box, AreaLimit(s.Scene)) : null;
			if (Mode != AreaMode.Replace) {
				Draft = capped;
				return;
			}
			// Replace mode writes the box straight to the editor on each Move and drops any lasso
			// rings and inversion.
			editor._area = capped;
			editor._areaRings = null;
			editor.AreaInverted = false;
			if (editor._area != null) {
				// ??= keeps the selection taken before the first area, so a cancel can select it
				// again.
				_taken ??= editor.Selection;
				editor.TakeSelectionForArea();
			}
		}

		/// <summary>
		/// Draft modes merge only a box of at least 1×1 that was actually dragged. Replace mode
		/// keeps only an area of at least 2×2.
		/// </summary>
		public override void End(ShotEditor editor, Vec2 at, bool cancel) {
			if (Mode != AreaMode.Replace) {
				var draft = Draft;
				Draft = null;
				if (!cancel && Moved && draft is { Width: >= 1, Height: >= 1 })
					editor.CombineArea(draft.Value, Mode);
				return;
			}
			if (cancel && Before is var (from, rings, inverted)) {
				editor.PutArea((from, rings, inverted));
				return;
			}
			if (cancel || !Moved || editor._area is not { Width: >= 2, Height: >= 2 }) {
				// _last is null when Move never ran, so the area is cleared; otherwise it is
				// dropped.
				if (_last == null)
					editor.ClearArea();
				else editor.DropArea();
				if (cancel && _taken is { IsEmpty: false })
					editor.Select(_taken);
				return;
			}
			var area = editor._area.Value;
			// Reports the area size and the keyboard shortcuts that act on the area.
			editor.Notice?.Invoke($"영역 {area.Width:0} × {area.Height:0} · Shift 더하기 · Alt 빼기 · Alt+Delete 전경색 · Ctrl+Delete 배경색 채우기 · Ctrl+Alt+끌기 그림 복사 · Ctrl+C 클립보드로 · Ctrl+Shift+I 반전 · Esc 풀기");
			editor._canvas.InvalidateOverlay();
		}

		public override Cursor Cursor => Cursors.Cross;
	}

	/// <summary>
	/// Freehand area selection. Points are in scene coordinates and begin with Start.
	/// </summary>
	class LassoGesture : Gesture {
		public readonly List<Vec2> Points = [];
		public AreaMode Mode = AreaMode.Replace;
		public (Box From, Vec2[][] Rings, bool Inverted)? Before;
		Point _last;
		ImmutableHashSet<string>? _taken;

		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			// The first Move resets the area in Replace mode and seeds the polygon with the press
			// point.
			if (Points.Count == 0) {
				if (Mode == AreaMode.Replace) {
					editor.RememberArea();
					editor._area = null;
					editor._areaRings = null;
					editor.AreaInverted = false;
					_taken = editor.Selection;
					editor.TakeSelectionForArea();
				}
				Points.Add(Start);
				_last = StartScreen;
			}
			// Points less than 2 screen pixels from the last kept point are skipped, which bounds
			// the polygon size at any zoom.
			if ((screen - _last).Length < 2) return;
			Points.Add(at);
			_last = screen;
		}

		public override void End(ShotEditor editor, Vec2 at, bool cancel) {
			if (Mode != AreaMode.Replace) {
				// A merge needs at least 3 points to enclose anything.
				if (!cancel && Moved && Points.Count >= 3)
					editor.CombineLasso(Points, Mode);
				return;
			}
			if (cancel && Before is var (from, rings, inverted)) {
				editor.PutArea((from, rings, inverted));
				return;
			}
			if (cancel || !Moved) {
				editor.ClearArea();
				if (cancel && _taken is { IsEmpty: false })
					editor.Select(_taken);
				return;
			}
			// SetLasso builds the area from the points; its bounding box is then checked and
			// dropped if under 2×2.
			editor.SetLasso(Points, false);
			if (editor._area is not { Width: >= 2, Height: >= 2 }) {
				editor.DropArea();
				return;
			}
			var area = editor._area.Value;
			editor.Notice?.Invoke($"올가미 영역 {area.Width:0} × {area.Height:0} · Shift 더하기 · Alt 빼기 · Alt+Delete 전경색 · Ctrl+Delete 배경색 채우기 · Ctrl+Alt+끌기 그림 복사 · Ctrl+Shift+I 반전 · Esc 풀기");
		}

		public override Cursor Cursor => Cursors.Cross;
	}

	/// <summary>
	/// Drags an existing area and its rings together by one shared offset.
	/// </summary>
	class AreaMoveGesture : Gesture {
		public Box From;
		public Vec2[][] Rings = default!;
		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			if (editor.Session is not { } s) return;
			var limit = AreaLimit(s.Scene);
			// The offset is clamped so the box stays inside the limit: with limit X 0 and From.X
			// 5, a drag of -20 becomes -5.
			var d = new Vec2(Math.Clamp(at.X - Start.X, limit.X - From.X, limit.Right - From.Right), Math.Clamp(at.Y - Start.Y, limit.Y - From.Y, limit.Bottom - From.Bottom));
			editor._area = From with {X = From.X + d.X, Y = From.Y + d.Y};
			editor._areaRings = Shifted(Rings, d);
		}
		public override void End(ShotEditor editor, Vec2 at, bool cancel) {
			// Cancel restores the original box and rings; a click without movement clears the
			// area.
			if (cancel) {
				editor._area = From;
				editor._areaRings = Rings;
			} else if (!Moved) editor.ClearArea();
		}
		public override Cursor Cursor => Cursors.SizeAll;
	}

	/// <summary>
	/// Flags for the edges a crop handle moves; all false means the drag started inside the box.
	/// </summary>
	readonly record struct CropGrip(bool Left, bool Top, bool Right, bool Bottom) {
		public bool Inside => !Left && !Top && !Right && !Bottom;
	}

	/// <summary>
	/// Edits editor._cropDraft from From plus the rounded pointer delta; on cancel the draft goes
	/// back to From.
	/// </summary>
	class CropBoxGesture : Gesture {
		public Box From;
		public CropGrip Grip;

		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			var scene = editor.Session!.Scene;
			var dx = Math.Round(at.X - Start.X);
			var dy = Math.Round(at.Y - Start.Y);
			var x = From.X;
			var y = From.Y;
			var right = From.Right;
			var bottom = From.Bottom;
			if (Grip.Inside) {
				// Moving keeps the whole box in the scene. Max(0, …) keeps the upper bound valid
				// when the box is wider or taller than the scene.
				x = Math.Clamp(x + dx, 0, Math.Max(0, scene.BaseWidth - From.Width));
				y = Math.Clamp(y + dy, 0, Math.Max(0, scene.BaseHeight - From.Height));
				right = x + From.Width;
				bottom = y + From.Height;
			} else {
				// The minimum size is capped at the scene size so the clamp bounds below never
				// cross.
				var minWidth = Math.Min(CropMinSize, scene.BaseWidth);
				var minHeight = Math.Min(CropMinSize, scene.BaseHeight);
				if (Grip.Left) x = Math.Clamp(x + dx, 0, Math.Max(0, right - minWidth));
				// The right edge stays at least minWidth past x but never beyond the scene width;
				// the bottom edge follows the same rule.
				if (Grip.Right) right = Math.Clamp(right + dx, Math.Min(x + minWidth, scene.BaseWidth), scene.BaseWidth);
				if (Grip.Top) y = Math.Clamp(y + dy, 0, Math.Max(0, bottom - minHeight));
				if (Grip.Bottom) bottom = Math.Clamp(bottom + dy, Math.Min(y + minHeight, scene.BaseHeight), scene.BaseHeight);
			}
			editor._cropDraft = new Box(x, y, right - x, bottom - y);
		}

		public override void End(ShotEditor editor, Vec2 at, bool cancel) {
			if (cancel) editor._cropDraft = From;
		}

		public override Cursor Cursor => Cursors.Cross;
	}

	/// <summary>
	/// Draws a new crop on an image element. Both ends are mapped to source-image coordinates and
	/// clamped to the image's current crop.
	/// </summary>
	class ImageCropDrawGesture : Gesture {
		public required ShotElement From;
		public required ShotImageFile File;

		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			var crop = ShotGeometry.ImageCrop(From, File);
			Vec2 Clamp(Vec2 p) {
				var s = SourcePoint(From, File, p);
				return new Vec2(Math.Clamp(s.X, crop.X, crop.Right), Math.Clamp(s.Y, crop.Y, crop.Bottom));
			}
			var box = Box.FromPoints(Clamp(Start), Clamp(at));
			// Boxes under 4 source units on either side are ignored, which leaves the last valid
			// crop in place.
			if (box.Width < 4 || box.Height < 4) return;
			// Each Move crops from the original element From, not from the previous result, so the
			// crops do not stack.
			var next = ShotGeometry.CropImage(From, File, box);
			editor.Session!.Do(scene => ShotEdits.Replace(scene, [next]), ShotCapture.Eventually);
			editor._canvas.InvalidateDraft();
		}

		public override Cursor Cursor => Cursors.Cross;
	}

	/// <summary>
	/// Base for all gestures. Start, StartScreen and Moved describe the press and whether a drag
	/// happened; Abort lets End veto Finished.
	/// </summary>
	abstract class Gesture {
		public Vec2 Start;
		public Point StartScreen;
		public bool Moved;
		public bool Abort;

		public abstract void Move(ShotEditor editor, Vec2 at, Point screen);
		public virtual void End(ShotEditor editor, Vec2 at, bool cancel) { }
		public virtual void Finished(ShotEditor editor) { }
		public virtual Cursor Cursor => Cursors.Arrow;
	}

	class PanGesture : Gesture {
		/// <summary>
		/// Pans the canvas by the screen delta from editor._lastScreen.
		/// </summary>
		public override void Move(ShotEditor editor, Vec2 at, Point screen) =>
			editor._canvas.PanBy(screen - editor._lastScreen);

		public override Cursor Cursor => Cursors.SizeAll;
	}

	class ShapeGesture : Gesture {
		public ShotKind Kind;
		string? _id;
		ShotSnapTargets _targets;

		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			var session = editor.Session!;
			var modifiers = Keyboard.Modifiers;
			// Start snaps only before the element exists; after that only the moving point snaps.
			if (_id == null)
				Start = editor.Snapped(ref _targets!, () => editor.SnapTargets([]), Start);
			at = editor.Snapped(ref _targets!, () => editor.SnapTargets([]), at);
			// Shift makes a square; Alt mirrors the point through Start so the shape grows from
			// its centre.
			var point = modifiers.HasFlag(ModifierKeys.Shift) ? ShotGeometry.SnapSquare(Start, at) : at;
			var box = modifiers.HasFlag(ModifierKeys.Alt)
				? Box.FromPoints(Start - (point - Start), point)
				: Box.FromPoints(Start, point);
			if (_id == null) {
				var created = editor.NewElement(Kind, box.TopLeft);
				// A mosaic gets a transparent fill and an effect strength of at least 10 that
				// grows as the zoom shrinks: zoom 0.5 gives 20.
				if (Kind == ShotKind.Mosaic)
					created = created with { Style = created.Style with { Fill = ShotColor.Transparent, EffectStrength = Math.Max(10, 10 / editor._canvas.Zoom) } };
				session.Do(scene => {
					var (next, ids) = editor.AddDrawn(scene, created with { Width = box.Width, Height = box.Height });
					// The id comes from inside the edit lambda, so later moves can find and
					// replace this element.
					_id = ids[0];
					return next;
				}, ShotCapture.Eventually);
			} else {
				var current = session.Scene.Find(_id);
				session.Do(scene => ShotEdits.Replace(scene, [(current with { X = box.X, Y = box.Y, Width = box.Width, Height = box.Height }).Touched()]), ShotCapture.Eventually);
			}
		}

		public override void End(ShotEditor editor, Vec2 at, bool cancel) {
			// Aborts when nothing was created or the shape is under 4 screen pixels on its larger
			// side, so Finished skips AfterDraw.
			if (_id == null || editor.Session!.Scene.Find(_id) is not { } created || Math.Max(created.Width, created.Height) * editor._canvas.Zoom < 4)
				Abort = true;
		}

		public override void Finished(ShotEditor editor) {
			if (!Abort && _id != null)
				editor.AfterDraw(_id);
		}

		public override Cursor Cursor => Cursors.Cross;
	}

	partial class LinearGesture : Gesture {
		public ShotKind Kind;
		public bool DragOnly;
		string? _id;
		ShotSnapTargets _targets;

		public override void Move(ShotEditor editor, Vec2 at, Point screen) {
			var session = editor.Session!;
			if (_id == null)
				Start = editor.Snapped(ref _targets!, () => editor.SnapTargets([]), Start);
			// Shift snaps the angle and bypasses snap targets; otherwise the point snaps to
			// targets.
			var point = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
				? ShotGeometry.SnapAngle(Start, at)
				: editor.Snapped(ref _targets!, () => editor.SnapTargets([]), at);
			// Points are stored relative to Start, and Normalize then reshapes the element.
			var created = editor.NewElement(Kind, Start) with { Points = ImmutableCollectionsMarshal.AsImmutableArray<Vec2>([Vec2.Zero, point - Start]) };
			created = ShotGeometry.Normalize(created);
			if (Kind == ShotKind.Line)
				created = editor.LineLook(created);
			if (_id == null) {
				session.Do(scene => {
					var (next, ids) = editor.AddDrawn(scene, created);
					_id = ids[0];
					return next;
				}, ShotCapture.Eventually);
			} else {
				var current = session.Scene.Find(_id);
				// A fresh element is built on each move. Keeping the id, seed and version makes
				// the replacement stand for the same element.
				session.Do(scene => ShotEdits.Replace(scene, [(created with { Id = _id, Seed = current.Seed, Version = current.Version }).Touched()]), ShotCapture.Eventually);
			}
		}
	}
	public static readonly Geometry EyedropperIcon = MakeIcon("M2,22L3,21H6L15,12 M3,21V18L12,9 M15,6L18.4,2.6A2.1,2.1 0 1 1 21.4,5.6L18,9L18.4,9.4A2.1,2.1 0 1 1 15.4,12.4L11.6,8.6A2.1,2.1 0 1 1 14.6,5.6L15,6Z");
	static readonly ShotColor Black = new(0xff000000);
	static readonly ShotColor White = new(0xffffffff);
	static readonly SolidColorBrush FrameShade = Freeze(new SolidColorBrush(Color.FromArgb(166, 18, 18, 18)));
	static readonly Pen FrameEdgePen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255))), 1));
	static readonly Pen FrameGripPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(232, 232, 232))), 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
	static readonly Pen FrameGripBackPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(192, 18, 18, 18))), 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
	/// <summary>
	/// Corners as sign pairs, clockwise from top-left.
	/// </summary>
	static readonly FrameCorner[] FrameCorners = [new(-1, -1), new(1, -1), new(1, 1), new(-1, 1)];
	static readonly string[] ImageExtensions = MediaFolders.ListedImageExtensions;

	static readonly Pen CropPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(255, 255, 255))), 1.5));

	/// <summary>
	/// Matches an HTML comment, or a tag with groups for the closing slash, the name and the
	/// attribute text.
	/// </summary>
	static readonly Regex Tags = new("<!--.*?-->|<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>",
		RegexOptions.Compiled | RegexOptions.Singleline);
	/// <summary>
	/// Captures the possibly negative number in a start attribute.
	/// </summary>
	static readonly Regex StartAttr = new("\\bstart\\s*=\\s*[\"']?(-?\\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// Matches a line that opens with a bullet symbol, a 1–3 digit number, or one letter followed
	/// by "." or ")", and then whitespace.
	/// </summary>
	static readonly Regex Markered = new(@"^([•◦▪●○■□\-*·‣⁃]|\d{1,3}[.)]|[a-zA-Z][.)])\s", RegexOptions.Compiled);
	static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
	/// <summary>
	/// Names of block-level HTML elements, compared case-insensitively.
	/// </summary>
	static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
		{"p", "br", "div", "li", "ul", "ol", "menu", "h1", "h2", "h3", "h4", "h5", "h6", "pre", "table", "tr", "td", "th", "blockquote", "section", "article", "hr"};

	static readonly SolidColorBrush MidpointFill = Freeze(new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)));

	static readonly Color Accent = Color.FromRgb(0x2a, 0x7f, 0xc9);
	static readonly SolidColorBrush AccentBrush = Freeze(new SolidColorBrush(Accent));
	static readonly SolidColorBrush MarqueeFill = Freeze(new SolidColorBrush(Color.FromArgb(34, 0x2a, 0x7f, 0xc9)));
	static readonly SolidColorBrush CropShade = Freeze(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)));
	static readonly Pen AccentPen = Freeze(new Pen(AccentBrush, 1));
	static readonly Pen ThinPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(153, 0x2a, 0x7f, 0xc9)), 1));
	static readonly Pen HandlePen = Freeze(new Pen(AccentBrush, 1.5));
	static readonly SolidColorBrush SnapBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xff, 0x6b, 0x6b)));
	static readonly Pen SnapPen = Freeze(new Pen(SnapBrush, 1));
}
