using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

// The persistent document (schema 1). Coordinates are in base-image pixels.
// Elements sit over the whole canvas in z order, and every mutation returns a new
// value. `Extra` holds unknown members of the document object untouched.
public sealed record ShotScene
{
    public const int CurrentSchema = 1;

    // The pixel budget a frame always gets; FrameLimit raises it for a large base,
    // up to 2^28 pixels.
    public const long MaxFramePixels = 64_000_000;

    // The board paints a margin round its content so everything stays clear of the edges.
    public const double BoardMargin = 32;

    // What the board fills itself with until the user picks something else.
    public static readonly ShotColor DefaultBoardBackground = new(0xFF121212);

    /// <summary>
    /// Cached rotated bounds, keyed by element instance. An entry lives only as long as its
    /// element, and a replaced element gets its bounds computed afresh.
    /// </summary>
    private static readonly ConditionalWeakTable<ShotElement, StrongBox<Box>> Spans = new();

    public ShotScene() { }

    // The painting semantics of a frame extending past the image: everything beyond is background colour.
    public static bool Beyond(Box frame, int baseWidth, int baseHeight)
        => frame.X < 0 || frame.Y < 0 || frame.Right > baseWidth + 0.5 || frame.Bottom > baseHeight + 0.5;

    public int Schema { get; init; } = CurrentSchema;
    public int BaseWidth { get; init; }
    public int BaseHeight { get; init; }

    // The export frame: null means the base image, or the board's own frame.
    public Box? Crop { get; init; }

    // What lies outside the base image, and any frame beyond it.
    public ShotColor? Background { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec2[][]? BaseMask { get; init; }

    // Back to front.
    public ImmutableArray<ShotElement> Elements { get; init; } = [];

    // The next number for a minted element id: "e1", "e2", and so on, never reused.
    public int NextId { get; init; } = 1;

    // Ids an edit names as changed beyond those it replaced, for the screen to redraw; never
    // serialized. ShotSession.Diff reads it when an edit sets it afresh.
    [JsonIgnore]
    public ImmutableArray<string> Changed { get; init; } = [];

    [JsonIgnore]
    public bool IsBoard => BaseWidth == 0 && BaseHeight == 0;

    [JsonIgnore]
    public long FrameLimit => Math.Max(MaxFramePixels, Math.Min(1 << 28, 2L * BaseWidth * BaseHeight));

    [JsonIgnore]
    public ImmutableDictionary<string, ShotImageFile> Files { get; init; } = ImmutableDictionary<string, ShotImageFile>.Empty;

    // Top-level members from a newer build pass through unchanged.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    // Memoized base: never serialized.
    [JsonIgnore]
    public ShotImageFile? BaseOverride { get; init; }

    // The adjustment layers applied to the base.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShotAdjustLayer[]? BaseAdjust { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseSourceFileId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BaseCleared { get; init; }

    /// <summary>
    /// Only a stored crop can reach past the base. A null crop is the base itself.
    /// </summary>
    public bool FrameBeyondBase => !IsBoard && Crop is { } frame && Beyond(frame, BaseWidth, BaseHeight);

    // Whether any element reaches more than a pixel past the base edge.
    public bool ContentBeyondBase()
    {
        // A board has no base edge to cross.
        if (IsBoard) return false;
        foreach (var e in Elements)
        {
            var box = Spans.GetValue(e, x => new StrongBox<Box>(ShotGeometry.RotatedBounds(x))).Value;
            // A pixel of slack each way, so rounding noise at the edge does not count as overflow.
            if (box.X < -1 || box.Y < -1 || box.Right > BaseWidth + 1 || box.Bottom > BaseHeight + 1)
                return true;
        }
        return false;
    }

    // The crop to store for a dragged frame: rounded to whole pixels, at least one
    // pixel wide and high, and null when it is exactly the base image.
    public Box? FrameValue(Box frame)
    {
        if (IsBoard) return null;
        var (left, top) = (Math.Round(frame.X), Math.Round(frame.Y));
        // Each edge is rounded on its own, then width and height are clamped to 1. For example, X
        // 10.4 and Right 10.6 give left 10 and width 1.
        var value = new Box(left, top, Math.Max(1, Math.Round(frame.Right) - left), Math.Max(1, Math.Round(frame.Bottom) - top));
        // A frame equal to the whole base is stored as no crop, so both forms compare alike.
        return value == new Box(0, 0, BaseWidth, BaseHeight) ? null : value;
    }

    // The frame covering the base and the painted bounds of every element.
    public Box? ContentFrame() => IsBoard ? null : Cover(Elements.Select(ShotGeometry.PaintBounds));

    // Integer outward snap, so exports never grow stray background fringes.
    private Box Cover(IEnumerable<Box> boxes)
    {
        // The base joins the cover unless it was cleared.
        Box? cover = BaseCleared ? null : new(0, 0, BaseWidth, BaseHeight);
        // A cleared base with no boxes leaves the cover null, and the next line falls back to the
        // base rectangle.
        foreach (var b in boxes) cover = cover?.Union(b) ?? b;
        var box = cover ?? new Box(0, 0, BaseWidth, BaseHeight);
        var left = Math.Floor(box.X);
        var top = Math.Floor(box.Y);
        // Floor the near edges and ceil the far ones. For example, X 2.3 and Right 7.1 give left 2
        // and width 6.
        return new(left, top, Math.Ceiling(box.Right) - left, Math.Ceiling(box.Bottom) - top);
    }

    // The frame covering the base and every image element.
    public Box? ImageFrame() => IsBoard ? null : Cover(Elements.Where(e => e.IsImage).Select(ShotGeometry.RotatedBounds));

    // Fits the crop to the image elements, as long as that frame stays within limits.
    public ShotScene WithImageFrame() => ImageFrame() is { } frame && FrameFits(frame) &&
        FrameValue(frame) is var value && Crop != value ? this with { Crop = value } : this;

    /// <summary>
    /// Each side is capped at 32768, on top of the pixel budget.
    /// </summary>
    public bool FrameFits(Box frame) => frame.Width <= 32768 && frame.Height <= 32768 && frame.Width * frame.Height <= FrameLimit;

    [JsonIgnore]
    public Box Frame => Crop ?? (IsBoard ? ShotGeometry.BoardFrame(this) : new(0, 0, BaseWidth, BaseHeight));

    public static ShotScene Empty(int width, int height) => new() { BaseWidth = width, BaseHeight = height };

    public static ShotScene Board() => new() { Background = DefaultBoardBackground };

    public ShotElement? Find(string id)
    {
        foreach (var e in Elements) if (e.Id == id) return e;
        return null;
    }

    public int IndexOf(string id)
    {
        for (var i = 0; i < Elements.Length; i++) if (Elements[i].Id == id) return i;
        return -1;
    }

    // Mints the next element id and the incremented counter together.
    public (string, ShotScene) TakeId() => ("e" + NextId, this with { NextId = NextId + 1 });

    public ShotImageFile? FileOf(ShotElement e) => e.FileId is { } id ? Files.GetValueOrDefault(id) : null;

    public ShotScene WithoutUnusedFiles(IEnumerable<string>? keep = null)
    {
        if (Files.IsEmpty) return this;
        // Only image elements hold files. Their current file and their source file both count as
        // used.
        var used = Elements.Where(e => e.IsImage && e.FileId != null).Select(e => e.FileId!).ToHashSet();
        foreach (var e in Elements) if (e.IsImage && e.SourceFileId is { } id) used.Add(id);
        // The base's source file stays even though no element refers to it.
        if (BaseSourceFileId is { } baseId) used.Add(baseId);
        if (keep != null) used.UnionWith(keep);
        // Returns this same instance when nothing would be dropped.
        return Files.Keys.All(used.Contains) ? this : this with { Files = Files.Where(f => used.Contains(f.Key)).ToImmutableDictionary() };
    }
}
