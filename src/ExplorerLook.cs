using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>What the file views share: the info badges in their order, and how much the badges say.</summary>
public static class ExplorerLook
{
    /// <summary>The info badge tags in the shared badge order: resolution, file size, container format.</summary>
    public static readonly string[] InfoFields = ["resolution", "size", "format"];

    /// <summary>
    ///     Keeps <see cref="ShotViewOptions.Info" /> to <c>none</c>, <c>simple</c> or <c>detail</c>, in any case on the way in;
    ///     anything else, null included, is <c>simple</c>, the default.
    /// </summary>
    public sealed class InfoLevelConverter : JsonConverter<string>
    {
        static readonly string[] Levels = ["none", "simple", "detail"];

        public override bool HandleNull => true;

        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String) return Normal(reader.GetString());
            reader.Skip();
            return Normal(null);
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            => writer.WriteStringValue(Normal(value));

        static string Normal(string? text)
            => Levels.FirstOrDefault(l => string.Equals(l, text?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "simple";
    }
}

/// <summary>
///     The keys the file views sort by. They are kept by name (lower case in the wire text), so the order here is free. The
///     first is the default: newest first, as <see cref="ShotViewOptions.Descending" /> starts true.
/// </summary>
public enum ShotSortKey
{
    Date,
    Name,
    Size,
    Pixels,
    Rating,
}

/// <summary>How a slideshow walks what the view shows: in the view's order, or shuffled. Kept by name like <see cref="ShotSortKey" />.</summary>
public enum ShotPlayMode
{
    Order,
    Shuffle,
}
