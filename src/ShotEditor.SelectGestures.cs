using System.Collections.Immutable;
using System.Windows;
using System.Windows.Input;

namespace EVRARO.Shot {
	public sealed partial class ShotEditor {
		private sealed partial class PointGesture : Gesture {
			public int[] Indices = [];
			public int Grab = -1;
			public override void Move(ShotEditor editor, Vec2 at, Point screen) {
				//Inserting picks up the point, then it follows the pointer from there
				if (InsertAfter is { } index) {
					InsertAfter = null;
					var (element, point) = ShotPoints.InsertPoint(From, index);
					// A negative index means no point was inserted; Grab stays -1, so every later
					// move returns at the next check as well.
					if (point < 0) return;
					From = element; Indices = [point]; Grab = point;
					editor._pointSelection = [point];
				}
				if (Grab < 0) return;
				var points = ShotGeometry.WorldPoints(From);
				// The offset is measured from Start against the positions in From, not the
				// previous frame, so the drag never accumulates rounding.
				var target = points[Grab] + (at - Start);
				if (Indices.Length == 1 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
					target = ShotGeometry.SnapAngle(ShotPoints.Neighbor(From, Grab), target);
					editor._snapShown = null;
				} else {
					var moving = Indices;
					// Points that move along with the grabbed one must not become snap targets, or
					// the drag would snap onto itself.
					var still = points.Where((_, i) => !moving.Contains(i)).ToList();
					target = editor.Snapped(ref _targets, () => editor.SnapTargets([From.Id], still), target);
				}
				// The offset is applied to every selected index, so a multi-point drag keeps the
				// shape of the selected points.
				editor.ReplacePoints(ShotPoints.MovePoints(From, Indices, target - points[Grab]),
					ShotCapture.Eventually);
			}
			public override Cursor Cursor => Cursors.Cross;
		}

		private sealed class MoveGesture : Gesture {
			public bool Duplicate;
			public bool AreaCopy;
			public string[]? DeselectOnRelease;
			bool _nothingToCopy;
			bool _duplicated;
			bool _lifting;
			bool _lifted;
			bool _released;
			bool _cancelled;
			(Vec2 At, Point Screen) _last;
			List<ShotElement>? _from;
			Box _fromBox;
			ShotSnapTargets? _targets;

			//The view moved under a frozen gesture - others under a held pointer count as the ones being set aside
			public void ViewMoved() => _targets = null;

			public override void Move(ShotEditor editor, Vec2 at, Point screen) {
				//Nothing submitted to the host means nothing is dragged
				if (_nothingToCopy) return;
				if (_lifting) {
					_last = (at, screen);
					//Shows the copy along wherever the pointer is now, catching up once it exists
					editor.MoveLiftDraft(at - Start);
					return;
				}

				//Needs pasting outside the board, but the host owns the clipboard - nothing is cut on a refused gesture
				if (editor.LeavesBoard(screen) && editor.DragImagesOut(editor.LeavesRight(screen))) return;
				editor.StartEdgePan();

				//A dragged copy of part of a picture rises off a snapshot; everything else builds up the
				//way a duplicate drag always has
				if (AreaCopy && !_lifted) {
					BeginLift(editor, at, screen);
					// The capture is still pending; Follow runs from the callback once the copy
					// exists.
					if (!_lifted) return;
				}
				Follow(editor, at);
			}

			//`waited` is true once Move is past choosing whether it waits: Touch calls lifted before we
			//get there, a capture does not
			void BeginLift(ShotEditor editor, Vec2 at, Point screen) {
				_lifting = true;
				_last = (at, screen);
				editor._liftOffset = at - Start;
				var waited = false;
				// The keep-alive check stops a lift once the gesture was cancelled, or once it was
				// released and another gesture has already started.
				editor.LiftArea(Start, () => !_cancelled && (!_released || editor._gesture is null),
					made => {
						_lifting = false;
						_lifted = made;
						//A pick between the start and the capture is waited out like any other lag
						_nothingToCopy = !made;
						// When the capture completes synchronously, waited is still false, so Move
						// carries on by itself and nothing is replayed here.
						if (!made || !waited) return;
						//The button came up while the capture was in flight: the copy is where the pointer is,
						//now the rest of the release runs since the lift is committed
						if (!_released) { Move(editor, _last.At, _last.Screen); editor._canvas.InvalidateOverlay(); return; }
						Follow(editor, _last.At);
						editor._snapShown = null;
						// Released while waiting: End has already run, so the final placement, the
						// commit and the end of the lift happen here instead.
						editor.Session?.Commit();
						editor.EndLift();
						editor._canvas.InvalidateOverlay();
					});
				// Set only after LiftArea returns, so a callback that runs inside the call can
				// tell it did not wait.
				waited = true;
			}

			void Follow(ShotEditor editor, Vec2 at) {
				var session = editor.Session!;
				//Dragging with a copy in hand leaves the original behind
				if (_from is null) {
					//A copy dragged out leaves the original behind: finished before the move begins so the drag moves a duplicate
					if (!AreaCopy && (Duplicate || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))) {
						// Bound text is duplicated with its container, so the copies keep their
						// pairing.
						var sources = editor.WithBoundText(session.Selection);
						IReadOnlyList<string> copies = [];
						session.Do(scene => {
							var (next, made) = ShotEdits.Duplicate(scene, sources, Vec2.Zero);
							copies = made;
							return next;
						}, ShotCapture.Eventually);
						// Only top-level copies are selected; bound text is picked up again
						// through WithBoundText when _from is built.
						var holding = copies.Where(id => session.Scene.Find(id)?.ContainerId is null).ToList();
						session.Select(holding);
						_duplicated = true;
					}
					//Which elements move are the ones selected when the drag begins, the rest stay put.
					//Inside a picked group the selection is already the whole group, so a container's bound
					//text belongs with it - left behind, it would turn a move into a text restyle.
					//Bound text must also be looked up by container: it is stored after its container, so
					//reading it off the selection alone would strand it at the old position
					var moving = editor.WithBoundText(session.Selection);
					_from = session.Scene.Elements.Where(e => moving.Contains(e.Id)).ToList();
					//Bound text rides along with its container rather than starting from its own position
					_fromBox = ShotGeometry.CommonBounds(_from.Where(e => e.ContainerId is null));
				}
				var delta = at - Start;
				//Holding shift locks the drag to an axis
				bool snapX = true, snapY = true;
				if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
					// A tie between the axes keeps the horizontal movement.
					if (Math.Abs(delta.X) >= Math.Abs(delta.Y)) { delta = new(delta.X, 0); snapY = false; }
					else { delta = new(0, delta.Y); snapX = false; }
				}
				if (editor.SnapActive) {
					// Targets are built once per drag and cleared by ViewMoved, since the moving
					// elements must be left out of them.
					_targets ??= editor.SnapTargets(_from.Select(e => e.Id));
					// The snap tests the bounds at their new position, and the correction it
					// returns is added to the delta.
					var fitted = _fromBox with {
						X = _fromBox.X + delta.X, Y = _fromBox.Y + delta.Y,
					};
					var snap = ShotSnap.SnapBox(_targets, fitted, editor.SnapDistance,
						snapX, snapY);
					delta += snap.Offset;
					editor._snapShown = snap.Snapped ? snap : null;
				} else editor._snapShown = null;
				//One gesture, however many moves: on undo the drag steps back rather than crumbling position by position
				var moved = _from.Select(e => ShotGeometry.Move(e, delta)).ToList();
				session.Do(scene => ShotEdits.Replace(scene, moved), ShotCapture.Eventually);
			}

			public override void End(ShotEditor editor, Vec2 at, bool cancel) {
				//A tap off the selection picks that one out - resting the pointer to look has to stay free
				if (!Moved && DeselectOnRelease is { } deselect)
					editor.Session?.Select(editor.Session.Selection.Except(deselect));
				_released = true;
				_cancelled = cancel;
				//A copy still being lifted resolves once its snapshot lands, only the release is settled here
				if (cancel && AreaCopy) editor.RestoreLift(); //nothing moved, the original is still where it was
			}

			public override void Finished(ShotEditor editor) {
				//The copy carries its own commit from the lift
				if (AreaCopy && _from is not null) { editor.EndLift(); return; }
				if (_duplicated) editor.SelectAuto(editor.Selection);
			}
			public override Cursor Cursor => Cursors.SizeAll;
		}

		private readonly record struct HandleHit(HandleKind Kind, ShotHandle Handle, int Point);

		private sealed class ResizeGesture : Gesture {
			public required List<ShotElement> From;
			public ShotHandle Handle;
			ShotSnapTargets? _targets;
			public override void Move(ShotEditor editor, Vec2 at, Point screen) {
				var modifiers = Keyboard.Modifiers;
				bool ratio = modifiers.HasFlag(ModifierKeys.Shift), center = modifiers.HasFlag(ModifierKeys.Alt);
				//Only an unrotated box snaps, along the axes its handle moves
				if (From.Count > 1 || From[0].Angle == 0) {
					var snapX = Handle is not (ShotHandle.Top or ShotHandle.Bottom);
					var snapY = Handle is not (ShotHandle.Right or ShotHandle.Left);
					at = editor.Snapped(ref _targets,
						() => editor.SnapTargets(From.Select(e => e.Id)), at,
						snapX, snapY);
				}
				List<ShotElement> next;
				if (From.Count == 1) {
					var e = From[0];
					var box = ShotGeometry.Bounds(e);
					//Text wraps at a varied width while its height keeps growing and the rotation stays where it was
					if (e.Kind == ShotKind.Text && e.ContainerId is null && e.Angle == 0 && Handle is ShotHandle.Right or ShotHandle.Left) {
						editor.Session!.Do(scene => ShotEdits.Replace(scene,
							[WrapTo(e, box, at.X, Handle)]), ShotCapture.Eventually);
						return;
					}
					var keep = KeepsAspect(e, ratio, Handle);
					var (target, flipX, flipY) = ShotGeometry.Resize(box, e.Angle, Handle, at, keep, center);
					// Collapsing both sides below one unit is ignored, so the element keeps its
					// last valid size.
					if (target.Width < 1 && target.Height < 1) return;
					next = [ShotGeometry.FitTo(e, box, target, flipX, flipY)];
				} else {
					var common = ShotGeometry.CommonBounds(From);
					//Side handles on images skip the constraint - images keep proportions by default
					var keepRatio = From.Any(x => x.IsImage) && !IsSide(Handle) ? !ratio : ratio;
					var (target, flipX, flipY) = ShotGeometry.Resize(common, 0, Handle, at, keepRatio, center);
					next = From.Select(e => ShotGeometry.FitInGroup(e, common, target,
						flipX, flipY)).ToList();
				}
				// Bound text is laid out again for the resized containers within the same edit.
				next.AddRange(editor.LayoutBound(next));
				editor.Session!.Do(scene => ShotEdits.Replace(scene, next), ShotCapture.Eventually);
			}
			public override Cursor Cursor => Cursors.SizeNWSE;

			//The text a side drag leaves behind: a fixed width reaching to the pointer, never narrower than
			//its font size, with the text sized to it
			internal static ShotElement WrapTo(ShotElement e, Box box, double pointerX, ShotHandle handle) {
				double right = box.X + box.Width;
				// Example: box.X 100, pointer at 130, font size 40 gives a width of 40, not 30.
				double width = Math.Max(e.FontSize, handle == ShotHandle.Right ? pointerX - box.X : right - pointerX);
				// A Left drag keeps the right edge fixed and moves x.
				double x = handle == ShotHandle.Right ? box.X : right - width;
				return SizedText((e with { X = x, Width = width }).WithFixedWidth(true), null).Touched();
			}
		}

		/// <summary>A picture keeps its proportions on a corner unless Shift is held; anything else keeps them only with Shift.</summary>
		private static bool KeepsAspect(ShotElement e, bool ratio, ShotHandle handle) => e.IsImage && !IsSide(handle) ? !ratio : ratio;

		private static bool IsSide(ShotHandle handle) => handle is ShotHandle.Top or ShotHandle.Right or ShotHandle.Bottom or ShotHandle.Left;

		private sealed class RotateGesture : Gesture {
			public required List<ShotElement> From;
			public override void Move(ShotEditor editor, Vec2 at, Point screen) {
				var single = From.Count == 1;
				var center = single ? ShotGeometry.Bounds(From[0]).Center : ShotGeometry.CommonBounds(From).Center;
				// For a group, the current angle counts as 0, because the delta is applied around
				// the shared centre.
				var delta = ShotGeometry.RotationDelta(center, Start, at,
					single ? From[0].Angle : 0,
					Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
				List<ShotElement> next = [.. From.Select(e =>
					ShotGeometry.Rotate(e, single ? ShotGeometry.Bounds(e).Center : center, delta))];
				next.AddRange(editor.LayoutBound(next));
				editor.Session!.Do(scene => ShotEdits.Replace(scene, next), ShotCapture.Eventually);
			}
			public override Cursor Cursor => Cursors.Hand;
		}

		private sealed class EndpointGesture : Gesture {
			public required ShotElement From;
			public int Index;
			ShotSnapTargets? _targets;
			public override void Move(ShotEditor editor, Vec2 at, Point screen) {
				var points = ShotGeometry.WorldPoints(From);
				// The reference neighbour for the first point is point 1. For any other index it
				// is the point before it.
				var other = points[Index == 0 ? 1 : Index - 1];
				var target = points[Index] + (at - Start);
				if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
					target = ShotGeometry.SnapAngle(other, target);
					editor._snapShown = null;
				} else target = editor.Snapped(ref _targets,
					() => editor.SnapTargets([From.Id], [other]), target);
				editor.ReplacePoints(ShotPoints.MovePoint(From, Index, target), ShotCapture.Eventually);
			}
			public override Cursor Cursor => Cursors.Cross;
		}

		private sealed class MarqueeGesture : Gesture {
			public bool Additive;
			public ImmutableHashSet<string> Base = [];
			//The container picked when the drag began, kept if it turns out to be a click
			public string? DeepPick;
			public override void Move(ShotEditor editor, Vec2 at, Point screen) {
				var area = Box.FromPoints(Start, at);
				editor._marquee = area;
				var session = editor.Session!;
				// Only top-level, visible, unlocked elements whose rotated bounds lie fully inside
				// the band are selected, each expanded to its group.
				var hit = session.Scene.Elements.Where(e => !e.Locked && !e.Hidden && e.ContainerId is null
						&& area.Contains(ShotGeometry.RotatedBounds(e)))
					.SelectMany(e => editor.Expand(e)).ToHashSet();
				// An additive marquee is recomputed from the starting selection on every move, so
				// shrinking the band deselects again.
				session.Select(Additive ? Base.Union(hit) : hit);
			}
			public override void End(ShotEditor editor, Vec2 at, bool cancel) {
				editor._marquee = null;
				// A click with no drag selects the container picked at the start instead of an
				// empty band.
				if (!Moved) { if (DeepPick is { } id) editor.Select([id]); }
			}
			public override Cursor Cursor => Cursors.Cross;
		}
	}
}
