using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>EVRARO.Shot 문서의 한 요소.</summary>
public sealed record ShotElement
{
    /// <summary>
    /// Empty by default; callers must assign a unique Id before the element joins a document.
    /// </summary>
    public string Id { get; init; } = "";
    public ShotKind Kind { get; init; }

    /// <summary>왼쪽 위.</summary>
    public double X { get; init; }
    public double Y { get; init; }

    /// <summary>Width,Height ≥ 0. 선형 요소는 <see cref="Points"/> 의 경계 박스.</summary>
    public double Width { get; init; }
    public double Height { get; init; }

    /// <summary>라디안.</summary>
    public double Angle { get; init; }

    public ShotStyle Style { get; init; } = new();

    /// <summary>선형 요소와 <see cref="ShotKind.Freedraw"/> 의 형태.</summary>
    public ImmutableArray<Vec2> Points { get; init; } = ImmutableArray<Vec2>.Empty;

    /// <summary><see cref="Points"/> 와 같은 개수이거나 비운다. 0..1.</summary>
    public ImmutableArray<float> Pressures { get; init; } = ImmutableArray<float>.Empty;

    public string Text { get; init; } = "";
    public double FontSize { get; init; } = 20;
    /// <summary>
    /// Upper bound for FontSize.
    /// </summary>
    public const double MaxFontSize = 10000;
    /// <summary>
    /// Id of another element this one sits inside, or null when free-standing.
    /// </summary>
    public string? ContainerId { get; init; }

    /// <summary>요소가 속한 그룹들.</summary>
    public ImmutableArray<string> GroupIds { get; init; } = ImmutableArray<string>.Empty;

    public bool Locked { get; init; }

    /// <summary>지우개·잘라내기 기록이 지운 그림. 숨어 있을 뿐 지워진 것이 아니다 — 맨 위 기록을 물리면 되살아난다.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Hidden { get; init; }

    /// <summary><see cref="ShotKind.Image"/>의 그림이 <see cref="ShotScene.Files"/>로 ID 참조되는 곳.</summary>
    public string? FileId { get; init; }

    /// <summary>
    /// Omitted from JSON when null so elements without adjustment layers stay compact.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShotAdjustLayer[]? Adjust { get; init; }

    /// <summary>
    /// Omitted from JSON when null, like Adjust.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceFileId { get; init; }
    /// <summary>보이는 창.</summary>
    public Box? Crop { get; init; }

    /// <summary>흐리기의 가리개.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec2[][]? Mask { get; init; }

    /// <summary><see cref="ShotKind.Step"/>의 몇부터 센다. null = 앞의 것 + 1.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StepStart { get; init; }
    /// <summary>
    /// Upper bound for step numbers; StepStart values are expected to stay within it.
    /// </summary>
    public const int MaxStepNumber = 9999;

    /// <summary>난수로 자리를 정하는 것(빛살·점선)이 매번 같은 모양이 되도록 한다.</summary>
    public int Seed { get; init; }

    /// <summary>바뀔 때만 올린다.</summary>
    public int Version { get; init; }

    /// <summary>어느 프로그램도 안 쓰는 키는 들고 있다가 돌려준다.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    [JsonIgnore]
    public bool IsLinear => Kind is ShotKind.Line or ShotKind.Arrow or ShotKind.Freedraw or ShotKind.Highlighter;
    [JsonIgnore]
    public bool IsText => Kind == ShotKind.Text;
    /// <summary>글상자의 글자가 칸을 넘으면 옆으로 늘리는가. 기본 켬 — 이걸 끌 때만 <see cref="Extra"/>에 적는다.</summary>
    public const string AutoResizeKey = "autoResize";
    /// <summary>
    /// Only an explicit JSON false under autoResize means fixed width; a missing key, true or any
    /// other value leaves auto-resize on.
    /// </summary>
    [JsonIgnore]
    public bool FixedWidth => Extra?.TryGetValue(AutoResizeKey, out var v) == true && v.ValueKind == JsonValueKind.False;
    public ShotElement WithFixedWidth(bool on)
    {
        // Returns the same instance when nothing changes, so callers can detect no-op edits by
        // reference.
        if (on == FixedWidth) return this;
        // Copies Extra so the original record's dictionary is never mutated; records share it by
        // reference through "with".
        var extra = Extra == null ? [] : new Dictionary<string, JsonElement>(Extra);
        if (on) extra[AutoResizeKey] = JsonSerializer.SerializeToElement(false);
        else extra.Remove(AutoResizeKey);
        // An emptied dictionary becomes null so serialization writes no extension keys and
        // equality with a never-touched element is kept.
        return this with { Extra = extra.Count == 0 ? null : extra };
    }
    [JsonIgnore]
    public bool IsImage => Kind == ShotKind.Image;

    /// <summary>내용이 바뀌었으니 버전을 올린다.</summary>
    public ShotElement Touched() => this with { Version = Version + 1 };

    /// <summary><see cref="Version"/> 하나만 다른 요소인가.</summary>
    public bool SameExceptVersion(ShotElement other)
        => ReferenceEquals(this, other) || this == other with { Version = Version };
}
