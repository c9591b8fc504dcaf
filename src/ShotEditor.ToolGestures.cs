/*
 * Handles pointer gestures for the shot editor's drawing tools. Each nested class overrides
 * Gesture's Move, End, Finished and Cursor to turn a press, drag and release into edits of the
 * editor's session scene. Edits made while dragging go through session.Do with
 * ShotCapture.Eventually, while the eraser commits all of its removals in one Immediately edit on
 * release. The crop, frame and image-crop gestures build boxes from Start and the current point,
 * rounding or clamping their edges. Freehand strokes add one element on the first move and then
 * replace its points, with redraws held to about one per frame.
 */
namespace EVRARO.Shot;

using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

public sealed partial class ShotEditor
{
  private sealed partial class LinearGesture : Gesture
  {
    /// <summary>
    /// A dragged line is left untouched here. A plain click in drag-only mode shows a hint unless
    /// the click was cancelled. Any other click starts a multi-click line at the snapped start
    /// point, with a fresh seed and the cursor at the release point.
    /// </summary>
    public override void End(ShotEditor editor, Vec2 at, bool cancel)
    {
      if (Moved)
      {
        return;
      }

      if (DragOnly)
      {
        if (!cancel)
        {
          editor.Notice?.Invoke("선은 끌어서 긋습니다 · 클릭으로 점을 찍으려면 연속 선(L)");
        }

        return;
      }

      editor._linearTargets = null;
      editor._linear = [editor.SnapLinear(Start)];
      editor._linearSeed = Seeds.Next(1, int.MaxValue);
      editor._linearTargets = null;
      editor._linearCursor = at;
      editor._snapShown = null;
    }

    public override void Finished(ShotEditor editor)
    {
      // AfterDraw runs only for a dragged line that actually produced an element id.
      if (Moved && _id != null)
      {
        editor.AfterDraw(_id);
      }
    }

    public override Cursor Cursor => Cursors.Cross;
  }

  private sealed class FreehandGesture : Gesture
  {
    public ShotKind Kind;
    public string Tip;
    public Cursor Pointer = Cursors.Cross;

    private string? _id;
    /// <summary>
    /// Points are stored relative to the element's origin, so the first point is always Vec2.Zero
    /// at Start. Pressures run in parallel with them, one pressure for each point.
    /// </summary>
    private ImmutableArray<Vec2>.Builder _points;
    private ImmutableArray<float>.Builder _pressures;
    private Point _lastScreen;
    /// <summary>
    /// This is the shortest gap, in milliseconds, between direct redraws of the stroke.
    /// </summary>
    private const long FrameMs = 16L;
    private long _shownAt;
    private bool _showQueued;
    /// <summary>
    /// This counts the points last pushed into the scene, so Show can skip a redraw when nothing
    /// new has arrived.
    /// </summary>
    private int _shown;
    /// <summary>
    /// When there is no stylus, pressure starts at 0.5 and each later value is derived from the
    /// previous one.
    /// </summary>
    private float _pressure = 0.5f;

    public override void Move(ShotEditor editor, Vec2 at, Point screen)
    {
      ShotSession session = editor.Session;
      // The first move creates the element. Until then there is no stroke, and End marks the
      // gesture as aborted.
      if (_id == null)
      {
        _points = ImmutableArray.CreateBuilder<Vec2>();
        _points.Add(Vec2.Zero);
        _pressures = ImmutableArray.CreateBuilder<float>();
        _pressures.Add(editor._stylusPressure ?? _pressure);
        _lastScreen = StartScreen;
        ShotElement drawn = editor.NewElement(Kind, Start);
        // The highlighter takes the highlighter size and falls back to a fixed colour when its
        // stroke is transparent. Other kinds take the pencil size, the tip, a solid style and the
        // editor's smoothing.
        if (Kind == ShotKind.Highlighter)
        {
          drawn = drawn with
          {
            Style = drawn.Style with
            {
              StrokeWidth = editor.HighlighterSize,
              Stroke = drawn.Style.Stroke.IsTransparent ? new ShotColor(0xFFFFE066u) : drawn.Style.Stroke,
            },
          };
        }
        else
        {
          drawn = drawn with
          {
            Style = drawn.Style with
            {
              StrokeWidth = editor.PencilSize,
              Tip = Tip,
              StrokeStyle = ShotStrokeStyle.Solid,
              Smoothing = editor.Smoothing,
            },
          };
        }

        // The element enters the scene with two zero points and no pressures, so it exists from
        // the stroke's first move.
        ShotElement first = drawn with { Points = [Vec2.Zero, Vec2.Zero], Pressures = ImmutableArray<float>.Empty };
        session.Do(
          scene =>
          {
            (ShotScene next, IReadOnlyList<string> ids) = editor.AddDrawn(scene, first);
            // The id is captured inside the Do callback. The lines after it read _id, so they
            // depend on this callback having already run.
            _id = ids[0];
            return next;
          },
          ShotCapture.Eventually,
          null);
      }

      Vec2 origin = new Vec2(session.Scene.Find(_id).X, session.Scene.Find(_id).Y);
      Vec2 local = at - origin;
      // Points closer than 1.5 screen pixels to the previous point are dropped. For example, at
      // zoom 2 a step of 0.5 scene units is 1 screen pixel, so it is skipped.
      if (_points.Count > 1 && (local - _points[_points.Count - 1]).Length * editor._canvas.Zoom < 1.5)
      {
        return;
      }

      // Screen distance since the last move feeds the simulated pressure. The scale passed in is
      // at least 8, so pencil 2 at zoom 1 gives max(8, 6) = 8.
      double travelled = (screen - _lastScreen).Length;
      _lastScreen = screen;
      _pressure = editor._stylusPressure
        ?? ShotGeometry.NextPressure(_pressure, travelled, Math.Max(8d, editor.PencilSize * editor._canvas.Zoom * 3d));
      Append(editor, local);
    }

    private void Append(ShotEditor editor, Vec2 local)
    {
      _points.Add(local);
      _pressures.Add(_pressure);
      // If a frame has passed since the last redraw, the stroke redraws now. Otherwise a single
      // Render-priority redraw is queued, and _showQueued keeps it to one pending redraw.
      if (Environment.TickCount64 - _shownAt >= FrameMs)
      {
        Show(editor);
        return;
      }

      if (_showQueued)
      {
        return;
      }

      _showQueued = true;
      editor._canvas.Dispatcher.BeginInvoke(
        new Action(() =>
        {
          _showQueued = false;
          // The queued redraw applies only while this gesture is still the editor's active one, so
          // a replaced gesture never writes into the scene.
          if (ReferenceEquals(editor._gesture, this))
          {
            Show(editor);
          }
        }),
        DispatcherPriority.Render);
    }

    private void Show(ShotEditor editor)
    {
      // Nothing happens before the element exists, when no new points have arrived, or when the
      // element has left the scene.
      if (_id == null || _points == null || _points.Count == _shown)
      {
        return;
      }

      ShotSession session = editor.Session;
      if (session?.Scene.Find(_id) is not { } current)
      {
        return;
      }

      _shownAt = Environment.TickCount64;
      _shown = _points.Count;
      ImmutableArray<Vec2> points = _points.ToImmutable();
      // The element's width and height come from the bounding box of its local points.
      Box bounds = Box.Around(points);
      ShotElement next = current with
      {
        Points = points,
        // A pencil stroke keeps its pressures, the stylus's or those taken from the pen's speed, and
        // draws as a ribbon; the soft brush and the highlighter draw without them.
        Pressures = Kind == ShotKind.Freedraw && Tip == null ? _pressures.ToImmutable() : ImmutableArray<float>.Empty,
        Width = bounds.Width,
        Height = bounds.Height,
      };
      session.Do(scene => ShotEdits.Replace(scene, [next.Touched()]), ShotCapture.Eventually, null);
    }

    public override void End(ShotEditor editor, Vec2 at, bool cancel)
    {
      if (_id == null)
      {
        Abort = true;
        return;
      }

      // A final Show flushes any points that a throttled redraw skipped.
      Show(editor);
    }

    public override void Finished(ShotEditor editor)
    {
      if (!Abort)
      {
        editor.SelectAuto([_id]);
      }
    }

    public override Cursor Cursor => Pointer;
  }

  private sealed class EraseGesture : Gesture
  {
    public override void Move(ShotEditor editor, Vec2 at, Point screen) => editor.EraseAt(at);

    public override void End(ShotEditor editor, Vec2 at, bool cancel)
    {
      // A cancel, or an erase that marked nothing, clears the marks and leaves the scene
      // unchanged.
      if (cancel || editor._erasing.Count == 0)
      {
        editor._erasing.Clear();
        return;
      }

      // The ids are copied before Clear because the Remove lambda still needs them afterwards.
      List<string> gone = editor._erasing.Keys.ToList();
      editor._erasing.Clear();
      editor.Session.Do(scene => ShotEdits.Remove(scene, gone), ShotCapture.Immediately, null);
    }

    public override Cursor Cursor => Cursors.Cross;
  }

  private sealed class CropGesture : Gesture
  {
    public Box? Area;

    public override void Move(ShotEditor editor, Vec2 at, Point screen)
    {
      ShotScene scene = editor.Session.Scene;
      // Both ends are clamped to the base image, then each edge is rounded to a whole pixel. For
      // example, (10.4, 5.6) to (200.7, -3) clamps y to 0 and gives left 10, right 201, top 0,
      // bottom 6, a box of 191 × 6.
      Vec2 from = new Vec2(Math.Clamp(Start.X, 0d, scene.BaseWidth), Math.Clamp(Start.Y, 0d, scene.BaseHeight));
      Vec2 to = new Vec2(Math.Clamp(at.X, 0d, scene.BaseWidth), Math.Clamp(at.Y, 0d, scene.BaseHeight));
      Box raw = Box.FromPoints(from, to);
      double left = Math.Round(raw.X);
      double top = Math.Round(raw.Y);
      double right = Math.Round(raw.X + raw.Width);
      double bottom = Math.Round(raw.Y + raw.Height);
      Area = new Box(left, top, right - left, bottom - top);
    }

    public override void End(ShotEditor editor, Vec2 at, bool cancel)
    {
      if (cancel)
      {
        return;
      }

      // A click without a drag on an existing, partial draft queues FinishCrop to run after the
      // gesture.
      if (!Moved && editor._cropDraft.HasValue && !editor.CropDraftIsWhole)
      {
        editor._cropClicked = true;
        editor._afterGesture.Add(editor.FinishCrop);
        return;
      }

      // A box narrower or shorter than CropMinSize is ignored, and the previous draft stays.
      if (Area is not { Width: >= CropMinSize, Height: >= CropMinSize } area)
      {
        return;
      }

      editor._cropDraft = area;
      editor.ClearArea();
      editor.Notice?.Invoke($"자르기 상자 {area.Width:0} × {area.Height:0} · 변을 끌어 조절 · 두 번 누르기 · Enter · 상자 바깥 누르기 · 오른쪽 클릭 [자르기 적용] → 이름_crop.png 새 파일(원본은 그대로) · Esc 풀기");
    }

    public override Cursor Cursor => Cursors.Cross;
  }

  private readonly record struct NativePoint(int X, int Y);

  private sealed class EyedropGesture : Gesture
  {
    public bool ToBackground;
    public ShotColor Fore;
    public ShotColor Back;
    public required Cursor Look;
    private ShotColor? _last;

    public void Sample(ShotEditor editor, Vec2 at)
    {
      // A missing colour, or the same colour as the last sample, is skipped, so moving over one
      // colour fires only once.
      if (editor.ColorAt(at) is not { } color || color == _last)
      {
        return;
      }

      _last = color;
      // An external sampler gets a preview with the flag false, and the editor's own colours are
      // not touched.
      if (editor._colorSampler is { } sampler)
      {
        sampler(color, false);
        return;
      }

      editor.SetColors(ToBackground ? Fore : color, ToBackground ? color : Back);
    }

    public override void Move(ShotEditor editor, Vec2 at, Point screen) => Sample(editor, at);

    public override void End(ShotEditor editor, Vec2 at, bool cancel)
    {
      // If nothing was ever sampled, releasing does nothing.
      if (_last is not { } color)
      {
        return;
      }

      if (editor._colorSampler is { } sampler)
      {
        // The external sampler gets null on cancel and the colour otherwise, with the flag true to
        // mark the final pick.
        sampler(cancel ? null : color, true);
        return;
      }

      if (cancel)
      {
        // A cancel puts back the Fore and Back colours held by the gesture.
        editor.SetColors(Fore, Back);
        return;
      }

      editor.SetColors(ToBackground ? Fore : color, ToBackground ? color : Back);
      editor.Notice?.Invoke((ToBackground ? "배경색 · " : "전경색 · ") + color.ToString());
    }

    public override Cursor Cursor => Look;
  }

  /// <summary>틀을 건드리는 손잡이 방향이다. <c>Sx</c>·<c>Sy</c>는 틀 중심 기준 방향이다.</summary>
  private readonly record struct FrameCorner(int Sx, int Sy);

  private sealed class FrameGesture : Gesture
  {
    private readonly Box _from;
    private readonly FrameCorner _corner;

    public FrameGesture(Box from, FrameCorner corner)
    {
      _from = from;
      _corner = corner;
    }

    public override void Move(ShotEditor editor, Vec2 at, Point screen)
    {
      ShotSession session = editor.Session;
      ShotScene scene = session.Scene;
      // Deltas are rounded to whole units. A negative Sx or Sy moves the left or top edge, and any
      // other value moves the right or bottom edge. Each moved edge stays at least 1 unit from the
      // opposite edge.
      double dx = Math.Round(at.X - Start.X);
      double dy = Math.Round(at.Y - Start.Y);
      double left = _from.X;
      double top = _from.Y;
      double right = _from.Right;
      double bottom = _from.Bottom;
      // FrameSnap is in screen pixels, and dividing by zoom turns it into scene units. At zoom 2
      // the reach is half of FrameSnap, and the small floor avoids dividing by zero.
      double reach = FrameSnap / Math.Max(1e-06, editor._canvas.Zoom);
      if (_corner.Sx < 0)
      {
        left = Math.Min(Snap(left + dx, 0d, reach), right - 1d);
      }
      else
      {
        right = Math.Max(Snap(right + dx, scene.BaseWidth, reach), left + 1d);
      }

      if (_corner.Sy < 0)
      {
        top = Math.Min(Snap(top + dy, 0d, reach), bottom - 1d);
      }
      else
      {
        bottom = Math.Max(Snap(bottom + dy, scene.BaseHeight, reach), top + 1d);
      }

      Box box = new Box(left, top, right - left, bottom - top);
      // A box that the scene's FrameFits rejects, or whose left or top edge lies beyond 5e6,
      // leaves the frame unchanged.
      if (!scene.FrameFits(box) || Math.Abs(left) > 5e+06 || Math.Abs(top) > 5e+06)
      {
        return;
      }

      session.Do(
        s =>
        {
          Box? crop = s.FrameValue(box);
          // The scene is replaced only when the crop value actually changes.
          return crop != s.Crop ? s with { Crop = crop } : s;
        },
        ShotCapture.Eventually,
        null);
    }

    /// <summary>
    /// Snap returns the edge when the value lies within reach of it. With edge 0 and reach 4, a
    /// value of 3 becomes 0, while 5 stays 5.
    /// </summary>
    private static double Snap(double value, double edge, double reach) =>
      Math.Abs(value - edge) <= reach ? edge : value;

    public override void Finished(ShotEditor editor)
    {
      ShotSession session = editor.Session;
      // The size notice appears only after a drag. Its wording depends on whether the scene has a
      // Crop.
      if (session == null || !Moved)
      {
        return;
      }

      Box frame = session.Scene.Frame;
      editor.Notice?.Invoke(!session.Scene.Crop.HasValue
        ? $"틀 · 원래 크기 {frame.Width:0} × {frame.Height:0}"
        : $"틀 {frame.Width:0} × {frame.Height:0} px · 저장 그림이 이 크기로 · 늘어난 자리는 투명 · Ctrl+Z 되돌리기");
    }

    public override Cursor Cursor => FrameCursor(_corner);
  }

  private sealed record ClipFile(string Id, string MimeType, int Width, int Height, string Data);

  private sealed class ImageCropGesture : Gesture
  {
    public required ShotElement From;
    public required ShotImageFile File;
    public ShotHandle Handle;

    public override void Move(ShotEditor editor, Vec2 at, Point screen)
    {
      // The crop is always recomputed from From, the stored element, and source-space coordinates.
      // Corner handles move two edges and side handles move one, and each edge keeps at least 1
      // unit from its opposite.
      Box crop = ShotGeometry.ImageCrop(From, File);
      Vec2 source = SourcePoint(From, File, at);
      double left = crop.X;
      double top = crop.Y;
      double right = crop.Right;
      double bottom = crop.Bottom;
      if (Handle is ShotHandle.TopLeft or ShotHandle.BottomLeft or ShotHandle.Left)
      {
        left = Math.Min(source.X, right - 1d);
      }

      if (Handle is ShotHandle.TopRight or ShotHandle.Right or ShotHandle.BottomRight)
      {
        right = Math.Max(source.X, left + 1d);
      }

      if (Handle is ShotHandle.TopLeft or ShotHandle.Top or ShotHandle.TopRight)
      {
        top = Math.Min(source.Y, bottom - 1d);
      }

      if (Handle is ShotHandle.BottomRight or ShotHandle.Bottom or ShotHandle.BottomLeft)
      {
        bottom = Math.Max(source.Y, top + 1d);
      }

      ShotElement next = ShotGeometry.CropImage(From, File, new Box(left, top, right - left, bottom - top));
      editor.Session.Do(scene => ShotEdits.Replace(scene, [next]), ShotCapture.Eventually, null);
      // The draft layer is redrawn after the crop is replaced.
      editor._canvas.InvalidateDraft();
    }

    public override Cursor Cursor => Cursors.Cross;
  }

  private sealed partial class PointGesture : Gesture
  {
    public required ShotElement From;
    public int? InsertAfter;
    private ShotSnapTargets _targets;
  }
}
