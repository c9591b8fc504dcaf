using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>
/// How an element looks. The defaults are what a new shape gets before the editor's own choices.
/// </summary>
public sealed record ShotStyle
{
    public ShotColor Stroke { get; init; } = new(0xFFFFFFFF);
    public ShotColor Fill { get; init; }
    public double StrokeWidth { get; init; } = 4;
    public ShotStrokeStyle StrokeStyle { get; init; }
    public ShotStrokeAlign StrokeAlign { get; init; }
    public ShotFillStyle FillStyle { get; init; }

    /// <summary>0..2; above 0 the outline is drawn by hand.</summary>
    public double Roughness { get; init; }

    /// <summary>0..100.</summary>
    public double Opacity { get; init; } = 100;

    public ShotEdges Edges { get; init; }
    public ShotArrowType ArrowType { get; init; }
    public ShotArrowhead StartHead { get; init; }
    public ShotArrowhead EndHead { get; init; }
    public ShotTextAlign TextAlign { get; init; }

    /// <summary>Empty means the painter's default font.</summary>
    public string FontFamily { get; init; } = "";

    public ShotEffect Effect { get; init; }

    /// <summary>The mosaic cell or blur reach, in scene pixels.</summary>
    public double EffectStrength { get; init; }

    /// <summary>Freehand smoothing, 0..100.</summary>
    public int Smoothing { get; init; }

    /// <summary>"soft" for a brush stroke; null for a pencil.</summary>
    public string? Tip { get; init; }

    public ShotColor StepInk { get; init; }
    public ShotColor StepRing { get; init; }
    public double StepRingWidth { get; init; }

    /// <summary>A closed shape paints its inside only when the fill colour shows.</summary>
    [JsonIgnore]
    public bool Filled => !Fill.IsTransparent;

    /// <summary>The other arrow type: straight becomes curved and back.</summary>
    public ShotStyle Flipped() => this with { ArrowType = ArrowType == ShotArrowType.Round ? ShotArrowType.Sharp : ShotArrowType.Round };
}

public enum ShotStrokeStyle { Solid, Dashed, Dotted }

public enum ShotStrokeAlign { Center, Inside, Outside }

public enum ShotFillStyle { Solid, CrossHatch }

public enum ShotEdges { Sharp, Round, Open }

public enum ShotArrowType { Sharp, Round }

public enum ShotArrowhead { None, Arrow, Triangle, TriangleOutline, Circle, CircleOutline, Diamond, DiamondOutline, Bar }

public enum ShotTextAlign { Left, Center, Right }

/// <summary>The stroke widths the editor offers.</summary>
public enum ShotStrokeLevel { Thin, Bold, Heavy }

/// <summary>What a mosaic element does to what lies under it: square blocks, or a smooth blur.</summary>
public enum ShotEffect { Mosaic, Blur }
