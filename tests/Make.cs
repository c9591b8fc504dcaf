using System.Collections.Immutable;

namespace EVRARO.Shot.Tests;

/// <summary>Small scenes and files for the tests. Nothing here decodes, so a file is its signature and padding.</summary>
static class Make
{
    public static byte[] Png(int pad = 8) => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. new byte[pad]];

    public static byte[] Jpeg(int pad = 8) => [0xFF, 0xD8, 0xFF, .. new byte[pad]];

    /// <summary>A PNG file; another <paramref name="pad"/> gives other bytes and so another id.</summary>
    public static ShotImageFile File(int width, int height, int pad = 8) => ShotImageFile.Create(Png(pad), ShotFiles.Png, width, height);

    public static ShotElement Rect(string id, double x = 0, double y = 0, double w = 10, double h = 10)
        => new() { Id = id, Kind = ShotKind.Rectangle, X = x, Y = y, Width = w, Height = h };

    public static ShotElement Text(string id, string? container = null)
        => new() { Id = id, Kind = ShotKind.Text, Text = "글", ContainerId = container, Width = 10, Height = 10 };

    /// <summary>A line through these world points, stored as the scene stores it (first point at 0,0).</summary>
    public static ShotElement Line(string id, params Vec2[] points)
        => ShotGeometry.Normalize(new ShotElement { Id = id, Kind = ShotKind.Line, Points = [.. points] });

    public static ShotElement Image(string id, ShotImageFile file)
        => new() { Id = id, Kind = ShotKind.Image, FileId = file.Id, Width = file.Width, Height = file.Height };

    /// <summary>A 100×100 picture holding these elements and files; new ids start at e100.</summary>
    public static ShotScene Scene(IEnumerable<ShotElement> elements, params ShotImageFile[] files) => ShotScene.Empty(100, 100) with
    {
        Elements = [.. elements],
        Files = files.ToImmutableDictionary(f => f.Id),
        NextId = 100,
    };

    public static ShotScene Scene(params ShotElement[] elements) => Scene(elements, []);

    public static string Ids(ShotScene scene) => string.Join(",", scene.Elements.Select(e => e.Id));
}
