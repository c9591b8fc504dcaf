using Xunit;

namespace EVRARO.Shot.Tests;

public class LayersTests
{
    [Fact]
    public void ListGivesLayersTopFirstWithTheirTopLevels()
    {
        // b is tagged into a's layer; d is c's label and follows its layer.
        var scene = Make.Scene(Make.Rect("a"), ShotLayers.WithTag(Make.Rect("b"), "a"), Make.Rect("c"), Make.Text("d", "c"));

        var layers = ShotLayers.List(scene);
        Assert.Equal(["c", "a"], layers.Select(l => l.Key));
        Assert.Equal(["a", "b"], layers[1].Members.Select(e => e.Id));
        Assert.Equal(["c", "d"], ShotLayers.Members(scene, ["c"]).Order());
        Assert.Equal(["a", "b"], ShotLayers.Expand(scene, ["b", "nope"]).Order());
    }

    [Fact]
    public void PlaceTagsIntoALayerAndMovesOverItsTop()
    {
        var scene = Make.Scene(Make.Rect("a"), Make.Rect("b"), Make.Rect("c"), Make.Rect("d"));

        var placed = ShotLayers.Place(scene, ["a"], "c", null!);
        Assert.Equal("b,c,a,d", Make.Ids(placed));
        Assert.Equal("c", ShotLayers.Tag(placed.Find("a")!));

        var above = ShotLayers.Place(scene, ["d"], null!, "b");
        Assert.Equal("a,b,d,c", Make.Ids(above));
        Assert.Null(ShotLayers.Tag(above.Find("d")!));
    }

    [Fact]
    public void MergeMovesOnlyWhenNothingVisibleLiesBetween()
    {
        var scene = Make.Scene(Make.Rect("a"), Make.Rect("b") with { Hidden = true }, Make.Rect("c"), Make.Rect("d"));

        var moved = ShotLayers.Merge(scene, ["c"], "a");
        Assert.Equal("a,c,b,d", Make.Ids(moved));
        Assert.Equal("a", ShotLayers.Tag(moved.Find("c")!));

        // c is visible between a and d, so d is only retagged where it stands.
        var blocked = ShotLayers.Merge(scene, ["d", "a"], "a");
        Assert.Equal("a,b,c,d", Make.Ids(blocked));
        Assert.Equal("a", ShotLayers.Tag(blocked.Find("d")!));
        Assert.Same(scene, ShotLayers.Merge(scene, ["a"], "a"));

        // A step keeps its place in the count even while hidden, so it blocks too.
        var step = scene with { Elements = scene.Elements.SetItem(1, new ShotElement { Id = "b", Kind = ShotKind.Step, Hidden = true }) };
        Assert.Equal("a,b,c,d", Make.Ids(ShotLayers.Merge(step, ["c"], "a")));
    }
}
