/*
 * Records for one pending tonal edit and its colour-balance shifts. ShotAdjustment holds
 * parameters for every edit kind, and Kind selects which ones IsIdentity checks. Safe rebuilds the
 * array fields to fixed sizes: four levels, four curves and three balances. SameAs compares
 * content, because record equality compares arrays by reference. CurvePoints is the JSON form of
 * Curves, with each point list flattened into x,y pairs.
 */
namespace EVRARO.Shot;

/// <summary>
/// Colour shift along the cyan-red, magenta-green and yellow-blue axes.
/// </summary>
public sealed record ShotBalance( int CyanRed = 0, int MagentaGreen = 0, int YellowBlue = 0 )
{
  /// <summary>No shifts.</summary>
  public static readonly ShotBalance Zero = new(0, 0, 0);
}

/// <summary>One pending tonal edit: a payload plus its live parameters.</summary>
public sealed record ShotAdjustment( ShotAdjustKind Kind )
{
  /// <summary>Identity curve (a straight line) for one channel.</summary>
  public static readonly (int X, int Y)[] DefaultCurve = [( 0, 0 ), ( 255, 255 )];

  public ShotAdjustKind Kind { get; init; } = Kind;
  public int Brightness { get; init; }
  public int Contrast { get; init; }
  public bool Legacy { get; init; }
  /// <summary>
  /// Holds four identity entries by default, and Safe rebuilds it to exactly four.
  /// </summary>
  public ShotLevels[] Levels { get; init; } = [ShotLevels.Identity, ShotLevels.Identity, ShotLevels.Identity, ShotLevels.Identity];
  /// <summary>
  /// Curves is left out of JSON because the tuple arrays are written and read through CurvePoints
  /// under the name "curves".
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public (int X, int Y)[][] Curves { get; init; } = [DefaultCurve, DefaultCurve, DefaultCurve, DefaultCurve];

  /// <summary>JSON-friendly view of `Curves` (flattened points).</summary>
  [System.Text.Json.Serialization.JsonPropertyName( "curves" )]
  public int[][] CurvePoints
  {
    // Flattens each curve point by point, so the identity curve [(0,0),(255,255)] becomes
    // [0,0,255,255].
    get => [.. Curves.Select( c => c.SelectMany( p => new[] { p.X, p.Y } ).ToArray() )];
    // Regroups consecutive values into (X,Y) pairs. The count is flat.Length / 2, so an odd-length
    // array drops its last value: [0,0,128] gives [(0,0)].
    init => Curves = [.. value.Select( flat => Enumerable.Range( 0, flat.Length / 2 )
      .Select( i => (X: flat[2 * i], Y: flat[2 * i + 1]) ).ToArray() )];
  }

  public double Exposure { get; init; }
  public double Offset { get; init; }
  /// <summary>
  /// Starts at 1, the value IsIdentity treats as no change for the Exposure kind.
  /// </summary>
  public double Gamma { get; init; } = 1.0;
  public int Hue { get; init; }
  public int Saturation { get; init; }
  public int Lightness { get; init; }
  public ShotBalance[] Balance { get; init; } = [ShotBalance.Zero, ShotBalance.Zero, ShotBalance.Zero];
  public bool PreserveLuminosity { get; init; } = true;

  /// <summary>Clamp out-of-range array fields to safe in-bounds defaults (identity/straight curve).</summary>
  public ShotAdjustment Safe()
  {
    // Short-circuit: if every array is already valid, return unchanged.
    if( Levels is { Length: 4 } && Curves is { Length: 4 }
      && Curves.All( c => c is { Length: > 0 } ) && Balance is { Length: 3 }
      && Levels.All( l => l is not null ) && Balance.All( b => b is not null ) )
      return this;

    // Each of the four slots keeps the existing entry if it is present and non-null, and otherwise
    // gets an identity entry. Entries beyond index 3 are dropped.
    var levels = Enumerable.Range( 0, 4 )
      .Select( i => Levels is { } L && i < L.Length && L[i] is { } ? L[i] : ShotLevels.Identity )
      .ToArray();
    // Empty or missing curves become DefaultCurve, so every curve has at least one point.
    var curves = Enumerable.Range( 0, 4 )
      .Select( i => Curves is { } C && i < C.Length && C[i] is { Length: > 0 } ? C[i] : DefaultCurve )
      .ToArray();
    var balance = Enumerable.Range( 0, 3 )
      .Select( i => Balance is { } B && i < B.Length && B[i] is { } ? B[i] : ShotBalance.Zero )
      .ToArray();
    // `with` copies all scalar fields unchanged and replaces only the three rebuilt arrays.
    return this with { Levels = levels, Curves = curves, Balance = balance };
  }

  /// <summary>True when this adjustment leaves the data unchanged.</summary>
  public bool IsIdentity => Kind switch
  {
    ShotAdjustKind.BrightnessContrast => Brightness == 0 && Contrast == 0,
    ShotAdjustKind.Levels => Levels.All( l => l.IsIdentity ),
    ShotAdjustKind.Curves => Curves.All( c => c.Length == 2 && c[0] is (0, 0) && c[1] is (255, 255) ),
    ShotAdjustKind.Exposure => Exposure == 0 && Offset == 0 && Gamma == 1,
    ShotAdjustKind.HueSaturation => Hue == 0 && Saturation == 0 && Lightness == 0,
    ShotAdjustKind.ColorBalance => Balance.All( b => b == ShotBalance.Zero ),
    _ => false,
  };

  /// <summary>Content equality, comparing the array members element by element.</summary>
  public bool SameAs( ShotAdjustment other ) =>
    Kind == other.Kind && Brightness == other.Brightness && Contrast == other.Contrast
    && Legacy == other.Legacy && Exposure == other.Exposure && Offset == other.Offset
    && Gamma == other.Gamma && Hue == other.Hue && Saturation == other.Saturation
    && Lightness == other.Lightness && PreserveLuminosity == other.PreserveLuminosity
    && Levels.SequenceEqual( other.Levels ) && Balance.SequenceEqual( other.Balance )
    && Curves.Length == other.Curves.Length
    && Curves.Zip( other.Curves ).All( p => p.First.SequenceEqual( p.Second ) );
}
