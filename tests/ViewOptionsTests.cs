/*
 * Tests ShotViewOptions. The defaults are checked as the semicolon-separated wire text. Other
 * cases cover clamping the size in tile and list modes, keeping at least one kind shown, switching
 * sort keys, reading Info from JSON at one of three levels, and building the info line.
 */
using System.Text.Json;
using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public class ViewOptionsTests
{
    [Fact]
    public void DefaultsWriteTheWireText()
        => Assert.Equal("mode=tiles;tile=200;list=0;info=simple;infof=resolution,size,format;play=order;sort=date;desc=1;deep=0;grid=0;min=0;hide=kind;kinds=image,video,canvas",
            new ShotViewOptions().ToString());

    /// <summary>
    /// 37.6 rises to the floor of 64 and 512 falls to 400. NaN gives 200. A floor of 120 lifts 90
    /// to 120, and 150.5 comes out as 150.
    /// </summary>
    [Theory]
    [InlineData(37.6, 64, 64)]
    [InlineData(512, 64, 400)]
    [InlineData(double.NaN, 64, 200)]
    [InlineData(90, 120, 120)]
    [InlineData(150.5, 120, 150)]
    public void TileWidthsClamp(double width, double floor, double want)
    {
        Assert.Equal(want, ShotViewOptions.ClampTile(width, floor));
        var options = new ShotViewOptions { TileFloor = floor }.WithSize(width);
        // In tile mode WithSize sets only TileWidth, and ListSize stays 0.
        Assert.Equal((want, 0.0), (options.TileWidth, options.ListSize));
        Assert.True(options.Sizable);
    }

    [Fact]
    public void ListSizeClampsInListMode()
    {
        var list = new ShotViewOptions { Mode = ShotViewMode.List };
        Assert.Equal((0.0, 100.0, 0.0), list.SizeRange);
        // In list mode 140.2 is held to 100, and TileWidth keeps its default of 200.
        Assert.Equal((100.0, 200.0), (list.WithSize(140.2).ListSize, list.WithSize(140.2).TileWidth));
        // Infinity gives a list size of 0, and 33.4 gives 33.
        Assert.Equal(0, list.WithSize(double.PositiveInfinity).ListSize);
        Assert.Equal(33, list.WithSize(33.4).ListSize);
        // Columns mode takes no size.
        Assert.False((list with { Mode = ShotViewMode.Columns }).Sizable);
    }

    [Fact]
    public void ToggleKindKeepsOneKind()
    {
        // With image and canvas turned off, only video is left. Turning off that last kind brings
        // every kind back.
        var options = new ShotViewOptions().ToggleKind("image", false).ToggleKind("canvas", false);
        Assert.Equal(["video"], options.Kinds);
        Assert.Equal(ShotViewOptions.KindNames.Order(), options.ToggleKind("video", false).Kinds.Order());
        // Turning image back on writes "image,video", in the default's order.
        Assert.EndsWith("kinds=image,video", options.ToggleKind("image", true).ToString());
    }

    [Fact]
    public void SortByFlipsTheSameKeyAndOpensDatesDescending()
    {
        // Moving from Name to Date opens the list descending.
        var byDate = new ShotViewOptions().SortBy(ShotSortKey.Name).SortBy(ShotSortKey.Date);
        Assert.Equal((ShotSortKey.Date, true), (byDate.Sort, byDate.Descending));
        // Moving to Name opens it ascending.
        Assert.Equal((ShotSortKey.Name, false), (byDate.SortBy(ShotSortKey.Name).Sort, byDate.SortBy(ShotSortKey.Name).Descending));
        // Choosing the same key again flips the direction, so Date goes to desc=0.
        Assert.Contains(";sort=date;desc=0;", byDate.SortBy(ShotSortKey.Date).ToString());
    }

    /// <summary>
    /// Case and surrounding spaces are ignored. An unknown word, null or a number falls back to
    /// "simple". Only "none" turns badges off.
    /// </summary>
    [Theory]
    [InlineData("\"DETAIL\"", "detail", true)]
    [InlineData("\" none \"", "none", false)]
    [InlineData("\"fancy\"", "simple", true)]
    [InlineData("null", "simple", true)]
    [InlineData("3", "simple", true)]
    public void InfoReadsAsOneOfThreeLevels(string json, string want, bool badges)
    {
        var options = JsonSerializer.Deserialize<ShotViewOptions>("{\"Info\":" + json + "}")!;
        Assert.Equal((want, badges), (options.Info, options.Badges));
        // Info is written back to JSON as the lower-case level it was read as.
        Assert.Contains("\"Info\":\"" + want + "\"", JsonSerializer.Serialize(options));
    }

    [Fact]
    public void InfoLineShowsTheChosenBadgesInOrder()
    {
        // The fields are chosen as format then resolution. The line lists them in the fixed order
        // resolution then format, joined with " · ", and leaves out the size.
        var options = new ShotViewOptions { InfoFields = new HashSet<string>(["format", "resolution"]) };
        Assert.Equal("640×480 · PNG", options.InfoLine("640×480", "2 MB", "PNG"));
        Assert.Contains(";infof=resolution,format;", options.ToString());
    }
}
