using System.Text.Json.Serialization;

namespace EVRARO.Shot;

/// <summary>
///     The view mode and sizing the screen shows: how it lays out its tiles or list and how big those tiles or rows are.
///     Immutable – a change builds the next one from this ( <c>with</c> expression), so a half-finished change is never drawn and
///     equality says whether it moved.
/// </summary>
/// <remarks>
///     The tile width is continuous – whole pixels between the layout's floor and <see cref="MaxTile" />.
/// </remarks>
public sealed record ShotViewOptions
{
    /// <summary>The tile width's floor.</summary>
    public const double MinTile = 64;

    /// <summary>The tile width's ceiling.</summary>
    public const double MaxTile = 400;

    /// <summary>The width a tile starts at.</summary>
    public const double DefaultTile = 200;

    /// <summary>The bounds of the list's thumbnail size.</summary>
    public const double MinList = 0;
    /// <summary>
    /// ToString writes sizes with the "0" format, so only whole numbers pass through the wire text.
    /// The clamps round for the same reason.
    /// </summary>
    public const double MaxList = 100;

    /// <summary>The columns the list can show, by tag, in this order.</summary>
    public static readonly string[] Columns =
    [
        "date", "bytes", "pixels", "rating", "kind", "folder"
    ];

    /// <summary>Media families the view can filter to.</summary>
    public static readonly string[] KindNames =
    [
        "image", "video", "canvas"
    ];

    /// <summary>What the view is now.</summary>
    public ShotViewMode Mode
    {
        get;
        init;
    }

    /// <summary>Tile width in whole pixels.</summary>
    public double TileWidth
    {
        // The init accessor does not clamp. A width set here directly is kept as given. Only
        // WithSize and ClampTile snap it: 37.6 becomes 64, 512 becomes 400, and NaN becomes 200.
        get;
        init;
    } = DefaultTile;

    /// <summary>The tile's width floor; <see cref="MinTile" /> unless the layout passes its own.</summary>
    public double TileFloor
    {
        // WithSize clamps to this floor rather than MinTile, and SizeRange reports it as the
        // slider's low end. A layout with a floor of 120 turns a request of 90 into 120.
        get;
        init;
    } = MinTile;

    /// <summary>The thumbnail's short dimension in list mode; the other modes use <see cref="TileWidth" />.</summary>
    public double ListSize
    {
        // This starts at 0, which is MinList. WithSize keeps it in 0..100, and a non-finite value
        // becomes 0, not a midpoint.
        get;
        init;
    }

    /// <summary><c>none</c>, <c>simple</c> or <c>detail</c>.</summary>
    [JsonConverter(typeof(ExplorerLook.InfoLevelConverter))]
    public string Info
    {
        get;
        init;
    } = "simple";

    /// <summary>Info badges in shared order: resolution, file size, container format.</summary>
    public IReadOnlySet<string> InfoFields
    {
        // The set uses ordinal matching. InfoLine tests the exact tags "resolution", "size" and
        // "format", so a tag in any other case never shows a badge.
        get;
        init;
    } = new HashSet<string>(ExplorerLook.InfoFields, StringComparer.Ordinal);

    /// <summary>Badge text adds per-picture resolution, size and format details.</summary>
    public bool Details => Info == "detail";

    /// <summary>Whether any badge shows at all.</summary>
    public bool Badges => Info != "none";

    /// <summary>The chosen badge texts that are not empty, joined in the shared badge order.</summary>
    public string InfoLine(string resolution, string size, string format)
        => string.Join(" · ",
            new[] { InfoFields.Contains("resolution") ? resolution : "", InfoFields.Contains("size") ? size : "", InfoFields.Contains("format") ? format : "" }
                .Where(t => t.Length > 0));

    /// <summary>How playing a slideshow walks what it shows.</summary>
    public ShotPlayMode Play
    {
        get;
        init;
    }

    /// <summary>The key the screen's rows are drawn in.</summary>
    public ShotSortKey Sort
    {
        // With no initializer, this starts at the enum's default member.
        get;
        init;
    }

    /// <summary>Reverses <see cref="Sort" />.</summary>
    public bool Descending
    {
        // This starts true, matching SortBy, which makes date, size, pixels and rating open
        // descending.
        get;
        init;
    } = true;

    /// <summary>Includes sub-folders.</summary>
    public bool Deep
    {
        get;
        init;
    }

    /// <summary>Shows a tile's full name over the cell (tile and port).</summary>
    public bool Grid
    {
        get;
        init;
    }

    /// <summary>Filters the file view to this 1..5-star rating; <c>0</c> disables it.</summary>
    public int MinRating
    {
        // 0 turns the filter off. Nothing here limits the value to 0..5.
        get;
        init;
    }

    /// <summary>Columns that are not shown, by their <see cref="Columns">tag</see>.</summary>
    public IReadOnlySet<string> Hidden
    {
        // The "kind" column starts hidden. ToString writes only tags found in Columns, in Columns
        // order, so unknown tags are dropped.
        get;
        init;
    } = new HashSet<string>(["kind"], StringComparer.Ordinal);

    /// <summary>Media families shown.</summary>
    public IReadOnlySet<string> Kinds
    {
        get;
        init;
    } = new HashSet<string>(KindNames, StringComparer.Ordinal);

    /// <summary>Shows or hides one media kind while preserving at least one kind.</summary>
    public ShotViewOptions ToggleKind(string kind, bool on)
    {
        // This works on a copy, so the current record's set is never changed and equality with the
        // old options still shows whether anything moved.
        var selected = new HashSet<string>(Kinds, StringComparer.Ordinal);
        if (on)
        {
            selected.Add(kind);
        }
        else
        {
            selected.Remove(kind);
        }

        // Turning off the last shown kind would filter everything out, so an empty set falls back
        // to all of KindNames; the view always keeps at least one kind. A kind outside KindNames
        // can still be added, but ToString leaves it out because it only writes tags that
        // KindNames lists.
        return this with { Kinds = selected.Count == 0 ? new HashSet<string>(KindNames, StringComparer.Ordinal) : selected };
    }

    /// <summary>Snaps a width to the nearest whole pixel inside <see cref="MinTile" />..<see cref="MaxTile" /> – a non-finite width is the default.</summary>
    public static double ClampTile(double width)
        => ClampTile(width, MinTile);

    /// <summary>Snaps a width to the nearest whole pixel inside the layout's floor..<see cref="MaxTile" /> – a non-finite width is the default.</summary>
    public static double ClampTile(double width, double floor)
        => double.IsFinite(width) ? Math.Clamp(Math.Round(width), floor, MaxTile) : DefaultTile;

    /// <summary>Snaps a list thumbnail size to whole pixels inside <see cref="MinList" />..<see cref="MaxList" />.</summary>
    public static double ClampList(double size)
        => double.IsFinite(size) ? Math.Clamp(Math.Round(size), MinList, MaxList) : MinList;

    /// <summary>Whether the toolbar's size slider has anything to tune – the tile and list modes.</summary>
    public bool Sizable => Mode is ShotViewMode.Tiles or ShotViewMode.List;

    /// <summary><c>(low, high, value)</c> for the mode's size axis.</summary>
    public (double Low, double High, double Value) SizeRange
        => Mode == ShotViewMode.List ? (MinList, MaxList, ListSize) : (TileFloor, MaxTile, TileWidth);

    /// <summary>Sets the active mode's size axis.</summary>
    public ShotViewOptions WithSize(double value)
        => Mode == ShotViewMode.List ? this with { ListSize = ClampList(value) } : this with { TileWidth = ClampTile(value, TileFloor) };

    /// <summary>The wire text – each field as <c>name=value</c>, semicolon separated.</summary>
    public override string ToString()
        => string.Join(
            ';'
        , [
            "mode=" + Mode.ToString().ToLowerInvariant()
            ,
            "tile=" + TileWidth.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            ,
            "list=" + ListSize.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            ,
            "info=" + Info
            ,
            "infof=" + string.Join(',', ExplorerLook.InfoFields.Where(InfoFields.Contains))
            ,
            "play=" + Play.ToString().ToLowerInvariant()
            ,
            "sort=" + Sort.ToString().ToLowerInvariant()
            ,
            "desc=" + (Descending ? 1 : 0)
            ,
            "deep=" + (Deep ? 1 : 0)
            ,
            "grid=" + (Grid ? 1 : 0)
            ,
            "min=" + MinRating
            ,
            "hide=" + string.Join(',', Columns.Where(Hidden.Contains))
            ,
            "kinds=" + string.Join(',', KindNames.Where(Kinds.Contains))
        ]);

    /// <summary>
    ///     Sorts the screen by a key – the same key again flips the direction; a newly chosen date, size, pixels or rating starts
    ///     descending and the rest ascending.
    /// </summary>
    public ShotViewOptions SortBy(ShotSortKey key)
        => key == Sort
            ? this with { Descending = !Descending }
            : this with { Sort = key, Descending = key is ShotSortKey.Date or ShotSortKey.Size or ShotSortKey.Pixels or ShotSortKey.Rating };
}
