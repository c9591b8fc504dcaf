/*
 * Packs an ARGB colour into one uint and gets each channel back by shifting. Scene JSON reads and
 * writes the colour as hex text, because the nested converter only calls Parse and ToString. A
 * value that fails to parse fails deserialization rather than becoming a default colour.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>An ARGB colour. Written to the scene JSON and shown to the user as "#AARRGGBB".</summary>
[JsonConverter(typeof(Converter))]
public readonly record struct ShotColor(uint Argb)
{
    public static ShotColor Transparent => default;

    public byte A => (byte)(Argb >> 24);
    public byte R => (byte)(Argb >> 16);
    public byte G => (byte)(Argb >> 8);
    public byte B => (byte)Argb;

    public bool IsTransparent => A == 0;

    /// <summary>
    /// Alpha sits in the top byte, so FromRgb(255, 0, 0) gives 0xFFFF0000, which ToString prints as
    /// "#FFFF0000".
    /// </summary>
    public static ShotColor FromRgb(byte r, byte g, byte b, byte a = 255) => new((uint)a << 24 | (uint)r << 16 | (uint)g << 8 | b);

    public override string ToString() => "#" + Argb.ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>Reads "#AARRGGBB", or "#RRGGBB" as opaque; null for anything else.</summary>
    public static ShotColor? Parse(string? text)
    {
        var hex = text?.Trim().TrimStart('#');
        // Trim and TrimStart strip surrounding spaces and every leading '#'. Any length other than
        // 6 or 8, or a non-hex digit, returns null.
        if (hex is not { Length: 6 or 8 } || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            return null;
        // Six digits get opaque alpha ORed in, so "#336699" becomes 0xFF336699.
        return new(hex.Length == 6 ? 0xFF000000 | value : value);
    }

    private sealed class Converter : JsonConverter<ShotColor>
    {
        /// <summary>
        /// A string that Parse rejects, or a JSON null, turns into a JsonException.
        /// </summary>
        public override ShotColor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(reader.GetString()) ?? throw new JsonException("색이 아니다");

        public override void Write(Utf8JsonWriter writer, ShotColor value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
