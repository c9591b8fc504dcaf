/*
 * Tests ShotSession's undo history and saved-state tracking. Each ShotCapture mode is covered:
 * Immediately makes one step per Do, Eventually folds a gesture into one step on Commit or rolls
 * it back on Cancel, Committable folds into the step before, and Never stays out of history. The
 * tests also follow changed-id reporting, the UndoLimit cap, the selection as the scene changes,
 * area steps, the Saved event with MarkSaved and MarkUnsaved, and WriteTarget, which picks where a
 * save goes once the file on disk has changed under the session.
 */
using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public class SessionTests
{
    /// <summary>
    /// An empty 8 by 6 scene with a base image of the same size, optionally tied to a path.
    /// </summary>
    static ShotSession Open(string? path = null) => new(ShotScene.Empty(8, 6), TestFiles.Png(8, 6), path);

    /// <summary>
    /// Takes the next id from the scene and adds a 2 by 2 rectangle under it, so each call uses up
    /// an id.
    /// </summary>
    static ShotScene Add(ShotScene scene, double x = 0)
    {
        var (id, next) = scene.TakeId();
        return next with { Elements = next.Elements.Add(new ShotElement { Id = id, Kind = ShotKind.Rectangle, X = x, Width = 2, Height = 2 }) };
    }

    /// <summary>
    /// Replaces the element list with only the first element, moved to x.
    /// </summary>
    static ShotScene Move(ShotScene scene, double x) => scene with { Elements = [scene.Elements[0].Touched() with { X = x }] };

    [Fact]
    public void ImmediatelyIsOneStepEach()
    {
        var s = Open();
        s.Do(scene => Add(scene));
        s.Do(scene => Add(scene, 3));
        Assert.True(s.Dirty);
        Assert.True(s.Undo());
        Assert.Single(s.Scene.Elements);
        Assert.True(s.Undo());
        Assert.Empty(s.Scene.Elements);
        // Undo keeps the ids it handed out; undoing to the saved scene clears Dirty.
        Assert.Equal(3, s.Scene.NextId);
        // Undoing back to the saved scene clears Dirty.
        Assert.False(s.Dirty);
        Assert.False(s.Undo());
        Assert.True(s.Redo());
        Assert.Single(s.Scene.Elements);
        s.Do(scene => Add(scene));
        // A new Do after an undo drops the redo step.
        Assert.False(s.CanRedo);
    }

    [Fact]
    public void EventuallyFoldsAGestureIntoOneStep()
    {
        var s = Open();
        s.Do(scene => Add(scene));
        s.Do(scene => Move(scene, 1), ShotCapture.Eventually);
        s.Do(scene => Move(scene, 2), ShotCapture.Eventually);
        // The gesture can be undone before it is committed.
        Assert.True(s.CanUndo);
        s.Commit();
        // After Commit, the two moves are a single step, so one Undo takes X back to 0, before
        // both.
        Assert.True(s.Undo());
        Assert.Equal(0, s.Scene.Elements[0].X);
        Assert.True(s.Undo());
        Assert.Empty(s.Scene.Elements);
    }

    [Fact]
    public void GestureEndingWhereItBeganLeavesNoTrace()
    {
        var s = Open();
        s.Do(scene => Add(scene));
        s.MarkSaved();
        // The move is undone right away, leaving a redo step and a clean session.
        s.Do(scene => Move(scene, 5));
        s.Undo();
        Assert.False(s.Dirty);
        s.Do(scene => Move(scene, 1), ShotCapture.Eventually);
        s.Do(scene => Move(scene, 0), ShotCapture.Eventually);
        // Dirty during the gesture, since the scene differs midway.
        Assert.True(s.Dirty);
        s.Commit();
        // Nothing in the history, the redo kept, and clean again.
        Assert.False(s.Dirty);
        Assert.True(s.CanRedo);
        Assert.True(s.Undo());
        Assert.Empty(s.Scene.Elements);
    }

    [Fact]
    public void CancelPutsTheGestureBack()
    {
        var s = Open();
        s.Do(scene => Add(scene));
        s.MarkSaved();
        var before = s.Scene;
        // The gesture both moves e1 and adds e2, taking id e2.
        s.Do(scene => Add(Move(scene, 4)), ShotCapture.Eventually);
        s.Cancel();
        // Cancel puts the elements back, but NextId stays 3, so e2 is not handed out again.
        Assert.Equal(before.Elements, s.Scene.Elements);
        // The id handed out in the gesture is not handed out again.
        Assert.Equal(3, s.Scene.NextId);
        Assert.False(s.Dirty);
        Assert.True(s.Undo());
        Assert.Empty(s.Scene.Elements);
    }

    [Fact]
    public void CommittableFoldsIntoTheStepBefore()
    {
        var s = Open();
        s.Do(scene => Add(scene));
        s.Do(scene => Move(scene, 1));
        // Committable steps fold into the Immediately move before them, so one Undo undoes moves
        // 1, 2 and 3 together.
        s.Do(scene => Move(scene, 2), ShotCapture.Committable);
        s.Do(scene => Move(scene, 3), ShotCapture.Committable);
        Assert.True(s.Undo());
        Assert.Equal(0, s.Scene.Elements[0].X);
    }

    [Fact]
    public void NeverLeavesHistoryAndDirtyAlone()
    {
        var s = Open();
        ShotChange? seen = null;
        s.Changed += change => seen = change;
        // A Never edit changes the scene and raises Changed, but adds no undo step and does not
        // mark the session dirty.
        s.Do(scene => Add(scene), ShotCapture.Never);
        Assert.Single(s.Scene.Elements);
        Assert.Equal(["e1"], seen!.Changed);
        Assert.False(s.Dirty);
        Assert.False(s.CanUndo);
    }

    [Fact]
    public void AnEditNamesMoreChangedIdsOnlyOnce()
    {
        var s = Open();
        s.Do(scene => Add(Add(scene)));
        ShotChange? seen = null;
        s.Changed += change => seen = change;
        ShotScene Shift(ShotScene scene, double x) => scene with { Elements = scene.Elements.SetItem(0, scene.Elements[0] with { X = x }) };
        // The bucket fill names a shape's host as changed beside what it replaced.
        s.Do(scene => Shift(scene, 4) with { Changed = ["e2"] });
        Assert.Equal(["e1", "e2"], seen!.Changed.Order());
        // A later edit carries the list along but names it no more.
        s.Do(scene => Shift(scene, 5));
        // The Changed list stays on the scene, but a later edit reports only what it changed.
        Assert.Equal(["e1"], seen.Changed);
    }

    [Fact]
    public void HistoryKeepsTheLastUndoLimitSteps()
    {
        var s = Open();
        // UndoLimit + 1 steps are made, one more than the history keeps.
        for (var i = 0; i <= ShotSession.UndoLimit; i++) s.Do(scene => Add(scene));
        var undone = 0;
        while (s.Undo()) undone++;
        // Only UndoLimit steps can be undone, so the first add stays, and the session is still
        // dirty against the empty saved scene.
        Assert.Equal(ShotSession.UndoLimit, undone);
        Assert.Single(s.Scene.Elements);
        Assert.True(s.Dirty);
    }

    [Fact]
    public void SelectionFollowsTheScene()
    {
        var s = Open();
        // Selection is limited to ids in the scene, so e9 is dropped.
        s.Do(scene => Add(Add(scene)), select: ["e1", "e2", "e9"]);
        Assert.Equal(["e1", "e2"], s.Selection.Order());
        // Removing e1 from the scene removes it from the selection.
        s.Do(scene => scene with { Elements = [scene.Elements[1]] });
        Assert.Equal(["e2"], s.Selection);
        s.Select(["e7"]);
        // Select alone drops ids not in the scene, leaving nothing.
        Assert.Empty(s.Selection);
        // A selection change alone is no scene step.
        Assert.True(s.Undo());
        // Undo brings back the selection along with the scene.
        Assert.Equal(["e1", "e2"], s.Selection.Order());
    }

    [Fact]
    public void AreaStepsUndoButAreNoSceneSteps()
    {
        var s = Open();
        var area = new ShotArea(new Box(1, 1, 2, 2), [], false);
        s.StepArea(area);
        // The second step with the same area adds nothing, since a single Undo clears the area and
        // the next has nothing to undo.
        s.StepArea(area);
        // Area steps can be undone, but they are not scene steps and do not make the session
        // dirty.
        Assert.False(s.HasSceneSteps);
        Assert.False(s.Dirty);
        Assert.True(s.Undo());
        Assert.Null(s.Area);
        Assert.False(s.Undo());
        Assert.True(s.Redo());
        Assert.Equal(area, s.Area);
    }

    [Fact]
    public void MarkSavedAndUnsaved()
    {
        var s = Open();
        var saved = 0;
        s.Saved += () => saved++;
        s.Do(scene => Add(scene));
        s.MarkSaved();
        Assert.False(s.Dirty);
        // MarkSaved raises Saved once and clears Dirty.
        Assert.Equal(1, saved);
        s.Undo();
        Assert.True(s.Dirty);
        s.Redo();
        // Redo back to the saved point clears Dirty again.
        Assert.False(s.Dirty);
        s.MarkUnsaved();
        s.Undo();
        s.Redo();
        // After MarkUnsaved, no point in the history counts as saved, so Dirty stays set even back
        // at the same step.
        Assert.True(s.Dirty);
    }

    [Fact]
    public void WriteTargetDivertsAndKeepsTheDiversion()
    {
        using var folder = new TempFolder();
        var path = folder["a.png"];
        File.WriteAllBytes(path, [1]);
        var s = Open(path);
        s.DiskStamp = ShotFile.Stamp(path);
        // The disk stamp matches the file, so the save goes to the path itself.
        Assert.Equal(path, s.WriteTarget(path));

        // Someone else wrote the file: the save goes beside it, and keeps going there.
        File.WriteAllBytes(path, [1, 2]);
        // The file changed on disk, so the save goes to a numbered name beside it; once written
        // and stamped, later saves keep going there.
        Written(s, s.WriteTarget(path), folder["a (2).png"]);
        Written(s, s.WriteTarget(path), folder["a (2).png"]);

        // The chosen file changed too: a new one is chosen, and kept.
        File.WriteAllBytes(folder["a (2).png"], [1, 2, 3, 4, 5]);
        // When the chosen file changes too, a new numbered name is chosen from it and kept in the
        // same way.
        Written(s, s.WriteTarget(path), folder["a (2) (2).png"]);
        Written(s, s.WriteTarget(path), folder["a (2) (2).png"]);

        // Once the chosen file is gone, the save goes to the path again if nothing changed it.
        File.Delete(folder["a (2) (2).png"]);
        s.DiskStamp = ShotFile.Stamp(path);
        // With the chosen file gone and the stamp taken again from the path, saves go back to the
        // path.
        Assert.Equal(path, s.WriteTarget(path));
    }

    /// <summary>
    /// Does what the session would after a save: checks the target, writes it atomically and
    /// records its new disk stamp.
    /// </summary>
    static void Written(ShotSession s, string target, string expected)
    {
        Assert.Equal(expected, target);
        ShotFile.WriteAtomic(target, [9, 9, 9]);
        s.DiskStamp = ShotFile.Stamp(target);
    }
}
