/*
 * Tests ShotAdjust on tiny BGRA buffers. It covers single adjustments, blending by mask and
 * amount, chains that alternate a target and a spare buffer, curve tables, histograms, auto range,
 * and ShotAdjustment.Safe repairing malformed arrays. Most cases go through Apply, which always
 * renders the 2×1 Source into a fresh target, so expected arrays are eight bytes.
 */
using Xunit;

namespace EVRARO.Shot.Tests;

public class AdjustTests
{
    // Two BGRA pixels: an orange with alpha 77, and a dark opaque one.
    static readonly byte[] Source = [0, 100, 200, 77, 10, 20, 30, 255];
    static readonly ShotAdjustment Invert = new(ShotAdjustKind.Invert);

    /// <summary>
    /// amount runs from 0, which keeps the source, to 100, which is the full adjustment.
    /// </summary>
    static byte[] Apply(ShotAdjustment a, byte[]? mask = null, int amount = 100)
    {
        var target = new byte[Source.Length];
        // Width 2 and height 1 must match Source.Length / 4.
        ShotAdjust.Apply(a, Source, target, 2, 1, mask, default, amount);
        return target;
    }

    [Theory]
    [InlineData("invert", new byte[] { 255, 155, 55, 77, 245, 235, 225, 255 })]
    [InlineData("blue levels", new byte[] { 255, 100, 200, 77, 255, 20, 30, 255 })]
    [InlineData("desaturate", new byte[] { 100, 100, 100, 77, 20, 20, 20, 255 })]
    [InlineData("hue 180", new byte[] { 200, 100, 0, 77, 30, 20, 10, 255 })]
    [InlineData("identity", new byte[] { 0, 100, 200, 77, 10, 20, 30, 255 })]
    public void ApplyChangesColourAndKeepsAlpha(string kind, byte[] expected)
    {
        // Each expected row keeps alpha 77 and 255. Invert maps 0, 100, 200 to 255, 155, 55.
        // Desaturate gives (max+min)/2, for example (200+0)/2 = 100 and (30+10)/2 = 20. Hue 180
        // swaps red and blue here. Levels index 3 is blue, and blue is byte 0 of each pixel, so
        // OutBlack 255 forces that byte to 255.
        var a = kind switch
        {
            "invert" => Invert,
            // Levels are master, R, G, B; the buffer is B, G, R.
            "blue levels" => new ShotAdjustment(ShotAdjustKind.Levels)
            {
                Levels = [ShotLevels.Identity, ShotLevels.Identity, ShotLevels.Identity, new(OutBlack: 255)],
            },
            "desaturate" => new ShotAdjustment(ShotAdjustKind.Desaturate),
            "hue 180" => new ShotAdjustment(ShotAdjustKind.HueSaturation) { Hue = 180 },
            _ => new ShotAdjustment(ShotAdjustKind.BrightnessContrast),
        };
        Assert.Equal(expected, Apply(a));
    }

    [Fact]
    public void MaskAndAmountBlendWithTheSource()
    {
        // A mask byte of 255 takes the inverted pixel and 0 keeps the source pixel.
        Assert.Equal([255, 155, 55, 77, 10, 20, 30, 255], Apply(Invert, mask: [255, 0]));
        // Half strength lands midway, so 0 and 255 give 127.5, which rounds to 128 for every
        // channel.
        Assert.Equal([128, 128, 128, 77], Apply(Invert, amount: 50)[..4]);
        Assert.Equal(Source, Apply(Invert, amount: 0));
        // A mask must hold one byte per pixel, and the target must hold width × height × 4 bytes.
        Assert.Throws<ArgumentException>(() => Apply(Invert, mask: [255]));
        Assert.Throws<ArgumentException>(() => ShotAdjust.Apply(Invert, Source, new byte[7], 2, 1));
    }

    [Fact]
    public void ChainEndsInTheTargetAndCarriesEachStrength()
    {
        var invert = new ShotAdjustStep(Invert, null!);
        var (target, spare) = (new byte[8], new byte[8]);

        // Three inverts match one and two give back the source. Whatever the step count, the last
        // step writes into target, and spare only holds intermediate results.
        ShotAdjust.Chain([invert, invert, invert], Source, target, spare, 2, 1);
        Assert.Equal(Apply(Invert), target);
        ShotAdjust.Chain([invert, invert], Source, target, spare, 2, 1);
        Assert.Equal(Source, target);

        // ShotAdjustStep.Of carries the layer's Amount of 50 into the step.
        var half = ShotAdjustStep.Of(new ShotAdjustLayer(Invert) { Amount = 50 }, null!);
        ShotAdjust.Chain([half], Source, target, spare, 2, 1);
        Assert.Equal(Apply(Invert, amount: 50), target);
    }

    [Fact]
    public void CurvesRunASmoothSplineThroughTheirPointsAndStayFlatPastThem()
    {
        // The spline bulges above the straight line, so input 50 maps to 69 on a rise to 100. Past
        // the last point, at 230, it stays at that point's value of 0.
        var hill = ShotAdjust.CurveTable([(0, 0), (100, 100), (200, 0)]);
        Assert.Equal((69, 100, 69, 0), (hill[50], hill[100], hill[150], hill[230]));
        var wave = ShotAdjust.CurveTable([(0, 0), (85, 255), (170, 0), (255, 255)]);
        Assert.Equal((193, 255, 0), (wave[43], wave[85], wave[170]));
    }

    [Fact]
    public void HistogramSkipsClearAndMaskedOutPixels()
    {
        // Red, a clear blue, a masked-out green and a dark pixel.
        byte[] pixels = [0, 0, 255, 255, 255, 0, 0, 0, 0, 255, 0, 255, 10, 20, 30, 255];
        // Pixels are B,G,R,A. The blue pixel has alpha 0 and the green pixel's mask byte is 100,
        // so neither is counted, while mask 200 is. Row 0 is Rec.601 luma, so red gives 0.299 ×
        // 255 ≈ 76 and the dark pixel gives about 21.85, which becomes 22. Rows 1–3 are R, G and
        // B.
        var h = ShotAdjust.Histogram(pixels, 4, 1, [255, 255, 100, 200]);
        Assert.Equal((1, 1), (h[0][76], h[0][22]));
        Assert.Equal((1, 1, 1, 1, 1, 1), (h[1][255], h[1][30], h[2][0], h[2][20], h[3][0], h[3][10]));
        Assert.All(h, row => Assert.Equal(2, row.Sum()));
    }

    [Theory]
    [InlineData("10:10 200:10", 10, 200)]
    [InlineData("0:1 100:1000 150:1000", 100, 150)]
    [InlineData("100:50", 0, 255)]
    [InlineData("", 0, 255)]
    public void AutoRangeClipsTheEnds(string bins, int lo, int hi)
    {
        var histogram = new int[256];
        foreach (var bin in bins.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            histogram[int.Parse(bin.Split(':')[0])] = int.Parse(bin.Split(':')[1]);
        // Lone stragglers are clipped, so a count of 1 at 0 against 1000s leaves 100–150. A single
        // bin or an empty histogram falls back to the full 0–255.
        Assert.Equal((lo, hi), ShotAdjust.AutoRange(histogram));
    }

    [Fact]
    public void SafeRebuildsMalformedArrays()
    {
        // Safe pads Levels to four entries with Identity and keeps the given ones. It pads Curves
        // to four, replaces an empty curve with DefaultCurve, and rebuilds a null Balance as three
        // values.
        var broken = new ShotAdjustment(ShotAdjustKind.Levels) { Levels = [new(InBlack: 9)], Curves = [[]], Balance = null! };
        var safe = broken.Safe();
        Assert.Equal((4, 4, 3), (safe.Levels.Length, safe.Curves.Length, safe.Balance.Length));
        Assert.Equal((9, ShotLevels.Identity), (safe.Levels[0].InBlack, safe.Levels[3]));
        Assert.Equal(ShotAdjustment.DefaultCurve, safe.Curves[0]);
        var good = new ShotAdjustment(ShotAdjustKind.Curves);
        // A well-formed adjustment comes back as the same instance.
        Assert.Same(good, good.Safe());
        Assert.Equal(ShotAdjustment.DefaultCurve, (good with { Curves = [[], [(0, 9)], [], []] }).Safe().Curves[0]);
    }

    [Theory]
    [InlineData(ShotAdjustKind.Levels, true)]
    [InlineData(ShotAdjustKind.Curves, true)]
    [InlineData(ShotAdjustKind.BrightnessContrast, true)]
    [InlineData(ShotAdjustKind.Exposure, true)]
    [InlineData(ShotAdjustKind.HueSaturation, true)]
    [InlineData(ShotAdjustKind.ColorBalance, true)]
    [InlineData(ShotAdjustKind.Invert, false)]
    [InlineData(ShotAdjustKind.Desaturate, false)]
    public void AFreshAdjustmentIsIdentityUnlessItsKindAlwaysChanges(ShotAdjustKind kind, bool identity)
    {
        // Invert and Desaturate always change pixels. Every other kind starts as identity, and
        // Apply then copies the source unchanged.
        Assert.Equal(identity, new ShotAdjustment(kind).IsIdentity);
        // The identity copies; anything else must not.
        Assert.Equal(identity, Apply(new ShotAdjustment(kind)).SequenceEqual(Source));
    }
}
