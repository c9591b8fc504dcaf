/*
 * Drives ShotEdits scene edits built from Make helpers. Every edit returns a new scene, or the
 * same instance when nothing changes. New element and group ids come from one NextId counter,
 * which these scenes start at 100. Several tests finish with ShotRules.Check to show the result
 * stays consistent.
 */
using System.Collections.Immutable;
using Xunit;

namespace EVRARO.Shot.Tests;

public class EditsTests
{
    [Fact]
    public void AddGivesTakenAndEmptyIdsNewOnes()
    {
        // An id already in the scene, an empty id and a repeat of an id from the same batch all
        // draw from the counter. The first "k" stays, the second becomes e102, and NextId ends at
        // 103.
        var (scene, ids) = ShotEdits.Add(Make.Scene(Make.Rect("e1")), [Make.Rect("e1"), Make.Rect(""), Make.Rect("k"), Make.Rect("k")]);
        Assert.Equal(["e100", "e101", "k", "e102"], ids);
        Assert.Equal("e1,e100,e101,k,e102", Make.Ids(scene));
        Assert.Equal(103, scene.NextId);
    }

    [Fact]
    public void RemoveTakesBoundLabelsAlong()
    {
        var scene = Make.Scene(Make.Rect("e1"), Make.Text("e2", "e1"), Make.Rect("e3"), Make.Text("e4", "e3"));
        // Removing e1 also drops e2, the text whose container is e1. An empty id list returns the
        // scene unchanged.
        Assert.Equal("e3,e4", Make.Ids(ShotEdits.Remove(scene, ["e1"])));
        Assert.Same(scene, ShotEdits.Remove(scene, []));
    }

    [Fact]
    public void DuplicateLandsAboveTheOriginalsInTheirLayerOrANewOne()
    {
        // Layer e1 holds e1 (with its label e3) and e2; e4 stands alone on top.
        var scene = Make.Scene(Make.Rect("e1"), Make.Text("e3", "e1"), ShotLayers.WithTag(Make.Rect("e2"), "e1"), Make.Rect("e4"));

        // The label e3 is copied along with e1, and the copy's container points to the new e100.
        // The copies sit right after the originals inside layer e1 and are moved by the offset.
        var (part, ids) = ShotEdits.Duplicate(scene, ["e1"], new Vec2(5, 5));
        Assert.Equal(["e100", "e101"], ids);
        Assert.Equal("e1,e3,e100,e101,e2,e4", Make.Ids(part));
        Assert.Equal(5, part.Find("e100")!.X);
        Assert.Equal("e100", part.Find("e101")!.ContainerId);
        Assert.Equal("e1", ShotLayers.Tag(part.Find("e100")!));

        // Copying a whole layer makes a new layer after it. The first copy, e100, is untagged and
        // heads that layer, and the other copies are tagged e100.
        var (whole, _) = ShotEdits.Duplicate(scene, ["e1", "e2"], new Vec2(5, 5));
        Assert.Equal("e1,e3,e2,e100,e101,e102,e4", Make.Ids(whole));
        Assert.Null(ShotLayers.Tag(whole.Find("e100")!));
        Assert.Equal("e100", ShotLayers.Tag(whole.Find("e102")!));
    }

    [Fact]
    public void PasteGivesNewIdsAndGroupsAndBringsMissingFiles()
    {
        var file = Make.File(4, 4);
        var lost = Make.File(4, 4, pad: 9);
        var group = new[] { "g1" }.ToImmutableArray();
        ShotElement[] sources = [Make.Rect("a") with { GroupIds = group }, Make.Rect("b") with { GroupIds = group }, Make.Image("c", file), Make.Image("d", lost)];

        // Group g1 becomes g101 because groups share the counter, which is why e101 is skipped.
        // Element d's file is neither in the given dictionary nor in the scene, so d is not
        // pasted. Only files that pasted elements use are added.
        var (scene, ids) = ShotEdits.Paste(Make.Scene(), sources, new Vec2(3, 4), new Dictionary<string, ShotImageFile> { [file.Id] = file });

        Assert.Equal(["e100", "e102", "e103"], ids);
        Assert.Equal<string>(["g101"], scene.Find("e100")!.GroupIds);
        Assert.Equal<string>(["g101"], scene.Find("e102")!.GroupIds);
        Assert.Equal(new Vec2(3, 4), new Vec2(scene.Find("e103")!.X, scene.Find("e103")!.Y));
        Assert.Equal([file.Id], scene.Files.Keys);
        Assert.Empty(ShotRules.Check(scene));
    }

    [Fact]
    public void GroupStacksGroupsAndUngroupOpensTheOutermost()
    {
        var scene = Make.Scene(Make.Rect("e1"), Make.Rect("e2"), Make.Rect("e3"));
        // Only e1 exists, so nothing is grouped and the same scene comes back.
        Assert.Same(scene, ShotEdits.Group(scene, ["e1", "nope"]));

        var nested = ShotEdits.Group(ShotEdits.Group(scene, ["e1", "e2"]), ["e1", "e2", "e3"]);
        // GroupIds list groups from innermost to outermost.
        Assert.Equal<string>(["g100", "g101"], nested.Find("e1")!.GroupIds);

        // Ungroup removes only the outermost group, g101, from all of its members, leaving e1 and
        // e2 in g100.
        var opened = ShotEdits.Ungroup(nested, ["e1"]);
        Assert.Equal<string>(["g100"], opened.Find("e2")!.GroupIds);
        Assert.Empty(opened.Find("e3")!.GroupIds);
    }

    [Theory]
    [InlineData(ShotOrder.ToFront, "a,b,e,f,c,d")]
    [InlineData(ShotOrder.Forward, "a,b,e,c,d,f")]
    [InlineData(ShotOrder.Backward, "a,c,d,b,e,f")]
    [InlineData(ShotOrder.ToBack, "c,d,a,b,e,f")]
    public void ReorderMovesThePickedRun(ShotOrder order, string ids)
    {
        var scene = Make.Scene([.. "abcdef".Select(c => Make.Rect(c.ToString()))]);
        Assert.Equal(ids, Make.Ids(ShotEdits.Reorder(scene, ["c", "d"], order)));
    }

    [Fact]
    public void LockAndHideSwitchAllWhileAnyDiffers()
    {
        var scene = Make.Scene(Make.Rect("e1") with { Locked = true, Hidden = true }, Make.Rect("e2"), Make.Text("e3", "e2"));

        // If any picked element differs, all are set. A second toggle clears all of them.
        var locked = ShotEdits.ToggleLock(scene, ["e1", "e2"]);
        Assert.True(locked.Find("e1")!.Locked && locked.Find("e2")!.Locked);
        Assert.False(ShotEdits.ToggleLock(locked, ["e1", "e2"]).Elements.Any(e => e.Locked));

        var hidden = ShotEdits.ToggleHidden(scene, ["e1", "e2"]);
        // All covers e3 as well, so hiding e2 also hides its bound label.
        Assert.True(hidden.Elements.All(e => e.Hidden));
        Assert.False(ShotEdits.ToggleHidden(hidden, ["e1", "e2"]).Elements.Any(e => e.Hidden));
    }

    [Fact]
    public void RestyleTouchesOnlyWhatChanges()
    {
        var scene = Make.Scene(Make.Rect("e1"), Make.Rect("e2") with { Style = new() { StrokeWidth = 9 } });
        // Only e1's style actually changes, so only e1 is rebuilt, and its Version goes to 1. e2
        // keeps the same reference.
        var next = ShotEdits.Restyle(scene, ["e1", "e2"], s => s with { StrokeWidth = 9 });
        Assert.Equal((9, 1), (next.Find("e1")!.Style.StrokeWidth, next.Find("e1")!.Version));
        Assert.Same(scene.Elements[1], next.Elements[1]);
        // The optional element delegate runs even when the style is unchanged.
        Assert.True(ShotEdits.Restyle(scene, ["e2"], s => s, e => e with { Locked = true }).Find("e2")!.Locked);
    }

    [Fact]
    public void AddImageKeepsTheFileAndRefusesABadOne()
    {
        var file = Make.File(40, 30);
        // The image goes on top, takes the box's width and reuses the given file instance.
        var (scene, id) = ShotEdits.AddImage(Make.Scene(Make.Rect("e1")), file, new Box(1, 2, 40, 30));
        Assert.Equal(("e100", file.Id, 40.0), (id, scene.Elements[^1].FileId, scene.Elements[^1].Width));
        Assert.Same(file, scene.Files[file.Id]);
        Assert.Empty(ShotRules.Check(scene));
        // JPEG bytes declared as PNG are rejected.
        Assert.Throws<ArgumentException>(() => ShotEdits.AddImage(scene, ShotImageFile.Create(Make.Jpeg(), ShotFiles.Png, 1, 1), default));
    }

    [Fact]
    public void ReplaceImagePixelsNeedsAnImageOfTheSameSize()
    {
        var file = Make.File(40, 30);
        var scene = Make.Scene([Make.Image("e1", file), Make.Rect("e2")], file);
        var edited = Make.File(40, 30, pad: 9);

        // The new file must be the same size and the target must be an image. Otherwise the call
        // throws.
        var next = ShotEdits.ReplaceImagePixels(scene, "e1", edited);
        Assert.Equal(edited.Id, next.Find("e1")!.FileId);
        Assert.Empty(ShotRules.Check(next));
        Assert.Throws<ArgumentException>(() => ShotEdits.ReplaceImagePixels(scene, "e1", Make.File(41, 30, pad: 9)));
        Assert.Throws<ArgumentException>(() => ShotEdits.ReplaceImagePixels(scene, "e2", edited));
    }

    [Fact]
    public void SetImageAdjustShowsTheBakedFileAndAnEmptyStackPutsTheSourceBack()
    {
        var file = Make.File(40, 30);
        var scene = Make.Scene([Make.Image("e1", file)], file);
        ShotAdjustLayer[] stack = [new(new ShotAdjustment(ShotAdjustKind.Invert))];
        var baked = Make.File(40, 30, pad: 9);
        var again = Make.File(40, 30, pad: 10);

        // SourceFileId keeps the original file across a second bake instead of pointing at the
        // first baked file. The stack is stored by reference.
        var adjusted = ShotEdits.SetImageAdjust(ShotEdits.SetImageAdjust(scene, "e1", stack, baked), "e1", stack, again);
        var e = adjusted.Find("e1")!;
        Assert.Equal((again.Id, file.Id), (e.FileId, e.SourceFileId));
        Assert.Same(stack, e.Adjust);

        // An empty stack with no baked file restores the source and clears both adjustment fields.
        // A non-empty stack with no file, or a baked file of the wrong size, throws.
        var back = ShotEdits.SetImageAdjust(adjusted, "e1", [], null).Find("e1")!;
        Assert.Equal((file.Id, null, null), (back.FileId, back.SourceFileId, back.Adjust));

        Assert.Throws<ArgumentException>(() => ShotEdits.SetImageAdjust(scene, "e1", stack, null));
        Assert.Throws<ArgumentException>(() => ShotEdits.SetImageAdjust(scene, "e1", stack, Make.File(40, 31, pad: 9)));
    }

    [Fact]
    public void BaseToLayerLiftsTheBaseUnderEverything()
    {
        ShotAdjustLayer[] stack = [new(new ShotAdjustment(ShotAdjustKind.Invert))];
        var scene = ShotScene.Empty(80, 60) with
        {
            Elements = [Make.Rect("e1")],
            NextId = 2,
            BaseMask = [[new(40, 15), new(80, 60), new(0, 60)]],
            BaseAdjust = stack,
            BaseSourceFileId = "source",
        };

        // The base becomes layer e2 beneath e1, sized 80×60. Its mask is rescaled to fractions, so
        // (40, 15) becomes (0.5, 0.25). The adjustment and source move onto the layer, and the
        // second PNG becomes BaseOverride. A base that is already cleared, or a board, yields no
        // id.
        var (next, id) = ShotEdits.BaseToLayer(scene, Make.Png(), Make.Png(9));

        Assert.Equal("e2,e1", Make.Ids(next));
        var layer = next.Find(id!)!;
        Assert.Equal((80.0, 60.0, ShotFiles.IdOf(Make.Png())), (layer.Width, layer.Height, layer.FileId));
        Assert.Equal([new(0.5, 0.25), new(1, 1), new(0, 1)], layer.Mask![0]);
        Assert.Equal((stack, "source"), (layer.Adjust!, layer.SourceFileId!));
        Assert.True(next.BaseCleared);
        Assert.Equal((null, null), (next.BaseMask, next.BaseAdjust));
        Assert.Equal(ShotFiles.IdOf(Make.Png(9)), next.BaseOverride!.Id);
        Assert.Null(ShotEdits.BaseToLayer(next, Make.Png(), Make.Png(9)).id);
        Assert.Null(ShotEdits.BaseToLayer(ShotScene.Board(), Make.Png(), Make.Png(9)).id);
    }
}
