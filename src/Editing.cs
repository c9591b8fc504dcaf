using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>One correction layered over an image, with its strength, visibility and optional painted mask.</summary>
public sealed record ShotAdjustLayer(ShotAdjustment Value)
{
   /// <summary>
   /// Left out of the JSON while false, so only hidden layers record the flag.
   /// </summary>
   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
   public bool Hidden { get; init; }

   /// <summary>
   /// Strength defaults to 100, which stays when a stored layer omits the field.
   /// </summary>
   public int Amount { get; init; } = 100;

   /// <summary>
   /// Each inner array is one painted polygon; null means no mask and is left out of the JSON.
   /// </summary>
   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
   public Vec2[][]? Mask { get; init; }

   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
   public bool MaskNonZero { get; init; }
}

/// <summary>A correction ready to apply: its value, a rasterized mask and the strength.</summary>
public readonly record struct ShotAdjustStep(ShotAdjustment Value, byte[] Mask, int Amount = 100)
{
   /// <summary>
   /// Carries the layer's value and strength; Hidden and the vector mask are dropped, and the
   /// caller supplies the rasterized mask.
   /// </summary>
   public static ShotAdjustStep Of(ShotAdjustLayer layer, byte[] mask) => new(layer.Value, mask, layer.Amount);
}

/// <summary>Input and output tone levels with a midtone gamma.</summary>
public sealed record ShotLevels(int InBlack = 0, double Gamma = 1, int InWhite = 255, int OutBlack = 0, int OutWhite = 255)
{
   /// <summary>
   /// Record equality compares all five fields, so any change from the defaults is not the
   /// identity.
   /// </summary>
   public bool IsIdentity => this == Identity;

   /// <summary>The levels that leave every tone where it is.</summary>
   public static readonly ShotLevels Identity = new(0, 1, 255, 0, 255);
}
