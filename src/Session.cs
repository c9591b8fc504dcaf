using System.Collections.Immutable;
using System.IO;

namespace EVRARO.Shot;

/// <summary>What one change did: the scenes before and after, the element ids it touched, and whether the order or the selection moved.</summary>
public sealed record ShotChange(ShotScene Before, ShotScene After, IReadOnlySet<string> Changed, bool OrderChanged, bool SelectionChanged);

/// <summary>Which part of the picture is being worked on.</summary>
public sealed record ShotArea(Box Box, Vec2[][] Rings, bool Inverted);

/// <summary>
/// One open picture: its saved state, the editable scene and any selection.
/// </summary>
public sealed class ShotSession
{
    public const int UndoLimit = 200;
    readonly LinkedList<State> _undo = [ ];
    readonly Stack<State> _redo = [ ];
    (State before, bool dirty, State[] redo)? _pending;
    ShotScene _saved;
    (string source, string target)? _diverted;

    public ShotSession(ShotScene scene, byte[] basePng, string? path = null)
    {
        _saved = scene;
        Path = path;
        BasePng = basePng;
        Scene = ShotRules.Require(scene);
        Selection = ImmutableHashSet<string>.Empty;
    }

    public string? Path { get; set; }

    /// <summary>The disk state the screen last read or wrote (length, last modification).</summary>
    public (long bytes, DateTime at)? DiskStamp { get; set; }

    /// <summary>The file to write now: <paramref name="path"/>, or the file chosen instead of it when it changed on disk.</summary>
    public string WriteTarget(string path)
    {
        // Once a save was diverted, later saves to the same source keep going to the chosen file
        // while it still exists, instead of picking a new one each time.
        var requested = path;
        if (_diverted is var (source, target) && String.Equals(source, path, StringComparison.OrdinalIgnoreCase) && File.Exists(target))
        {
            path = target;
        }

        var chosen = ShotFile.ClearOfChange(path, DiskStamp);
        if (chosen != path)
        {
            // The diversion is remembered only when the chosen file differs from the requested
            // one.
            _diverted = (requested, chosen);
        }

        return chosen;
    }

    /// <summary>The picture as opened, as PNG.</summary>
    public byte[] BasePng { get; }
    public ShotScene Scene { get; private set; }
    public ImmutableHashSet<string> Selection { get; private set; }

    /// <summary>The region the user stepped into; null once it is forgotten.</summary>
    public ShotArea? Area { get; private set; }

    /// <summary>True while the scene differs from the last save.</summary>
    public bool Dirty { get; private set; }
    public bool CanUndo
    {
        get { return _pending != null || _undo.Count > 0; }
    }

    public bool CanRedo
    {
        get { return _redo.Count > 0; }
    }

    /// <summary>The ids of the layers toggled on.</summary>
    public HashSet<string>? ActiveLayers { get; set; }

    /// <summary>Where the next pasted shape goes: on a layer stacked above the one <see cref="ShotNewLayer.Above"/> names.</summary>
    public ShotNewLayer? NewLayer { get; set; }

    /// <summary>True while an edit is pending or the history holds a scene other than the current one.</summary>
    public bool HasSceneSteps
    {
        // A history state holding the same scene object, such as a selection or area step, is not
        // counted as a scene step.
        get { return _pending != null || _undo.Concat(_redo).Any(state => !ReferenceEquals(state.Scene, Scene)); }
    }

    /// <summary>Whether an edit that changes the scene but keeps its crop re-fits the image frame.</summary>
    public static bool AutoFrame { get; set; }

    public event Action<ShotChange>? Changed;

    /// <summary>Raised once the scene is marked as saved.</summary>
    public event Action? Saved;

    /// <param name="select">The ids to select after <paramref name="edit"/>; omitted, the current selection is kept.</param>
    /// <param name="capture">How the edit reaches the history.</param>
    public void Do(Func<ShotScene, ShotScene> edit, ShotCapture capture = ShotCapture.Immediately, IEnumerable<string>? select = null)
    {
        var before = new State(Scene, Selection, Area);
        var changed = edit(Scene);
        // Only a scene that actually changed and kept its crop is re-framed; a changed crop sets
        // its own frame.
        if (AutoFrame && !ReferenceEquals(changed, before.Scene) && changed.Crop == before.Scene.Crop)
        {
            changed = changed.WithImageFrame();
        }
        // The selection is pruned against the new scene so it never names an element the edit
        // removed.
        var ids = Prune(select is null ? Selection : [.. select], changed);
        var sceneChanged = !ReferenceEquals(changed, before.Scene);

        // An edit that changes neither the scene nor the selection is not an edit at all.
        if (!sceneChanged && ids.SetEquals(before.Selection))
        {
            return;
        }

        if (sceneChanged)
        {
            switch (capture)
            {
                case ShotCapture.Immediately:
                    // A pending gesture is closed here by pushing its first before-state, so the
                    // gesture and this edit become a single undo step.
                    Push(_pending?.before ?? before);
                    _pending = null;
                    _redo.Clear();
                    break;
                case ShotCapture.Eventually:
                    // A drawn-out gesture keeps only its first before-state, the Dirty flag it
                    // started from and a copy of the redo stack, so Commit or Cancel can drop the
                    // whole gesture and hand the redo history back when it ends where it began.
                    _pending ??= (before, Dirty, [.. _redo]);
                    _redo.Clear();
                    break;
            }

            // ShotCapture.Never still applies the scene but leaves history and Dirty untouched.
            if (capture != ShotCapture.Never)
            {
                Dirty = true;
            }
        }

        Apply(new State(changed, ids, Area), before);
    }

    public void Select(IEnumerable<string> ids)
    {
        var pruned = Prune([.. ids], Scene);
        if (pruned.SetEquals(Selection))
        {
            return;
        }

        Apply(new State(Scene, pruned, Area), new State(Scene, Selection, Area));
    }

    /// <summary>Steps into an area; undo returns to the one before.</summary>
    public void StepArea(ShotArea area)
    {
        if (Area == area)
        {
            return;
        }

        // A pending gesture is committed first so the area step lands after it in the history.
        Commit();
        Push(new State(Scene, Selection, Area));
        _redo.Clear();
        Area = area;
        // The scene is unchanged, so the change names no elements and only signals a repaint.
        Changed?.Invoke(new ShotChange(Scene, Scene, new HashSet<string>(), false, false));
    }

    /// <summary>Forgets the area without recording it, when what it covered no longer exists.</summary>
    public void ForgetArea()
    {
        Area = null;
    }

    public void Commit()
    {
        if (_pending is not var (before, dirty, redo))
        {
            return;
        }

        _pending = null;
        // Elements are compared apart from their versions, so a drag moved out and back counts as
        // no change even though versions were bumped.
        if (SameDrawing(before.Scene, Scene))
        {
            // The drawing ended where it began: keep nothing in the history.
            Dirty = dirty || !SameDrawing(Scene, _saved);
            // The saved redo array is in pop order, top first; pushing it reversed rebuilds the
            // stack in its original order.
            foreach (var state in redo.Reverse())
            {
                _redo.Push(state);
            }

            Changed?.Invoke(new ShotChange(Scene, Scene, new HashSet<string>(), false, false));
        }
        else
        {
            Push(before);
        }
    }

    /// <summary>Puts the drag back exactly where it started, without a trace in the history.</summary>
    public void Cancel()
    {
        if (_pending is not var (before, dirty, redo))
        {
            return;
        }

        _pending = null;
        Dirty = dirty || !SameDrawing(before.Scene, _saved);
        foreach (var state in redo.Reverse())
        {
            _redo.Push(state);
        }

        // Cancel restores the before-state but keeps the current NextId, so ids handed out during
        // the drag are not issued again.
        Apply(KeepNextId(before), new State(Scene, Selection, Area));
    }

    public bool Undo()
    {
        Commit();
        if (_undo.Last is not { } node)
        {
            return false;
        }

        _undo.RemoveLast();
        // The current state goes onto redo before the undo state is applied; Commit above has
        // already closed any pending gesture, so it cannot be lost.
        _redo.Push(new State(Scene, Selection, Area));
        var state = KeepNextId(node.Value);
        // Dirty is recomputed against the saved scene, so undoing back to the last save clears it.
        Dirty = !SameDrawing(state.Scene, _saved);
        Apply(state, new State(Scene, Selection, Area));
        return true;
    }

    public bool Redo()
    {
        Commit();
        if (_redo.Count == 0)
        {
            return false;
        }

        var state = _redo.Pop();
        _undo.AddLast(new State(Scene, Selection, Area));
        state = KeepNextId(state);
        Dirty = !SameDrawing(state.Scene, _saved);
        Apply(state, new State(Scene, Selection, Area));
        return true;
    }

    /// <summary>Stops the file and the scene from pretending to match.</summary>
    public void MarkUnsaved()
    {
        Dirty = true;
        // A fresh board stands in for the saved scene, so no later scene compares equal to it and
        // Dirty stays true until the next save.
        _saved = ShotScene.Board();
        Changed?.Invoke(new ShotChange(Scene, Scene, new HashSet<string>(), false, false));
    }

    public void MarkSaved()
    {
        Dirty = false;
        _saved = Scene;
        Saved?.Invoke();
    }

    State KeepNextId(State state)
    {
        // NextId only ever grows: going back in history keeps the larger counter so new elements
        // never reuse an id that a redo state may still hold.
        return state.Scene.NextId < Scene.NextId ? state with { Scene = state.Scene with { NextId = Scene.NextId } } : state;
    }

    static bool SameContent(ShotScene a, ShotScene b)
    {
        // Elements are compared by reference on the immutable array, so this is a quick check
        // before the element-by-element comparison.
        return a.Elements == b.Elements && a.Crop == b.Crop && a.Background == b.Background && a.BaseMask == b.BaseMask
            && ReferenceEquals(a.BaseOverride, b.BaseOverride) &&
               a.BaseAdjust == b.BaseAdjust && a.BaseCleared == b.BaseCleared;
    }

    /// <summary>Whether the two draw the same: equal settings, and elements equal apart from their versions.</summary>
    static bool SameDrawing(ShotScene a, ShotScene b)
    {
        if (SameContent(a, b))
        {
            return true;
        }

        if (a.Crop != b.Crop || a.Background != b.Background || a.BaseMask != b.BaseMask || !ReferenceEquals(a.BaseOverride, b.BaseOverride) || a.BaseAdjust != b.BaseAdjust || a.BaseCleared != b.BaseCleared || a.Elements.Length != b.Elements.Length)
        {
            return false;
        }

        for (var i = 0; i < a.Elements.Length; i += 1)
        {
            if (!a.Elements[i].SameExceptVersion(b.Elements[i]))
            {
                return false;
            }
        }

        return true;
    }

    void Push(State state)
    {
        _undo.AddLast(state);
        // The oldest steps are dropped first; the history never holds more than UndoLimit states.
        while (_undo.Count > UndoLimit)
        {
            _undo.RemoveFirst();
        }
    }

    void Apply(State next, State before)
    {
        Scene = next.Scene;
        Selection = next.Selection;
        Area = next.Area;
        Changed?.Invoke(Diff(before.Scene, next.Scene, !before.Selection.SetEquals(next.Selection)));
    }

    static ImmutableHashSet<string> Prune(ImmutableHashSet<string> ids, ShotScene scene)
    {
        // An empty set is returned as is, skipping the id lookup.
        if (ids.IsEmpty)
        {
            return ids;
        }

        var present = scene.Elements.Select(e => e.Id).ToHashSet();
        return [.. ids.Where(present.Contains)];
    }

    /// <summary>Works out what part of the picture the change touched, for the work area to repaint only that.</summary>
    public static ShotChange Diff(ShotScene before, ShotScene after, bool selectionChanged)
    {
        var changed = new HashSet<string>();
        if (!ReferenceEquals(before, after))
        {
            var old = new Dictionary<string, ShotElement>();
            foreach (var element in before.Elements)
            {
                old[element.Id] = element;
            }

            foreach (var element in after.Elements)
            {
                // Removing matched ids from old leaves only those missing from the new scene,
                // which are added as removed below.
                if (!old.Remove(element.Id, out var previous) || !ReferenceEquals(previous, element))
                {
                    changed.Add(element.Id);
                }
            }

            changed.UnionWith(old.Keys);
            if (after.Changed != before.Changed) changed.UnionWith(after.Changed);
        }

        // Order counts as changed when the count differs or the id sequence differs, even if the
        // same ids remain.
        var orderChanged = before.Elements.Length != after.Elements.Length || !before.Elements.Select(e => e.Id).SequenceEqual(after.Elements.Select(e => e.Id));
        return new ShotChange(before, after, changed, orderChanged, selectionChanged);
    }

    sealed record State(ShotScene Scene, ImmutableHashSet<string> Selection, ShotArea? Area);
}

/// <summary>Names the layer a pasted shape is stacked above.</summary>
public sealed record ShotNewLayer(string Above);
