/*
 * Helpers for the tests. TempFolder is a throwaway directory. Png builds a minimal real PNG of the
 * given size. Scene builds a scene that uses most element features, including unknown members.
 * AssertSame compares two scenes by their serialization and then file by file.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using EVRARO.Shot;

namespace EVRARO.Shot.Tests;

/// <summary>A unique folder under the temp path, deleted on dispose.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The folder is created as soon as the object is built. A Guid in "N" format, with no hyphens,
    /// keeps the name unique.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shot-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// The recursive delete also removes everything the tests wrote into the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public static class TestFiles
{
    /// <summary>A real, blank RGBA PNG of the given size.</summary>
    public static byte[] Png(int width, int height)
    {
        using var png = new MemoryStream();
        // The standard eight-byte PNG signature.
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // IHDR data is 13 bytes: big-endian width and height, then bit depth, colour type,
        // compression, filter and interlace. Bytes left at zero select the defaults.
        var head = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(head, width);
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), height);
        (head[8], head[9]) = (8, 6);
        PngChunks.Write(png, "IHDR", head);
        using var pixels = new MemoryStream();
        // The zlib stream must be disposed before pixels.ToArray so that it flushes. leaveOpen
        // keeps pixels readable after that.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            for (var y = 0; y < height; y++) zlib.Write(new byte[1 + 4 * width]);
        PngChunks.Write(png, "IDAT", pixels.ToArray());
        PngChunks.Write(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>A picture (or a board) with an image, a pressure stroke, a bound label and unknown members from a newer build.</summary>
    public static ShotScene Scene(bool board = false)
    {
        // The scene's only image file is a real 3×2 PNG.
        var file = ShotImageFile.Create(Png(3, 2), ShotFiles.Png, 3, 2);
        // The picture is 8×6, the same size as the base PNGs the tests pass with it.
        return (board ? ShotScene.Board() : ShotScene.Empty(8, 6) with { Crop = new Box(1, 1, 5, 4), Background = new(0xFF203040) }) with
        {
            Elements =
            [
                new ShotElement
                {
                    // e1 is the container of the label e4, so losing this image also removes e4
                    // when a file fails to read.
                    Id = "e1", Kind = ShotKind.Image, X = 1, Y = 1, Width = 3, Height = 2, FileId = file.Id, Crop = new Box(0, 0, 2, 2),
                    Adjust = [new(new ShotAdjustment(ShotAdjustKind.Curves) { Curves = [[(0, 10), (255, 200)]] }) { Mask = [[Vec2.Zero, new(1, 1), new(0, 1)]] }],
                },
                new ShotElement
                {
                    Id = "e2", Kind = ShotKind.Freedraw, Points = [Vec2.Zero, new(2, 1.5)], Pressures = [0.25f, 1f],
                    Style = new ShotStyle { Stroke = new(0x80FF0000), StrokeStyle = ShotStrokeStyle.Dashed, EndHead = ShotArrowhead.TriangleOutline },
                    GroupIds = ["g3"], Extra = new() { ["future"] = JsonSerializer.SerializeToElement(new[] { 1, 2 }) },
                },
                new ShotElement { Id = "e4", Kind = ShotKind.Text, Text = "가나", ContainerId = "e1" },
            ],
            NextId = 5,
            Files = ImmutableDictionary<string, ShotImageFile>.Empty.Add(file.Id, file),
            Extra = new() { ["newer"] = JsonSerializer.SerializeToElement("kept") },
        };
    }

    /// <summary>The scene, its files and all, is the same.</summary>
    public static void AssertSame(ShotScene expected, ShotScene actual)
    {
        // The scenes must serialize identically. The file bytes are then compared one by one.
        Xunit.Assert.Equal(ShotFile.Serialize(expected), ShotFile.Serialize(actual));
        // Both scenes must hold the same file ids, in any order.
        Xunit.Assert.Equal(expected.Files.Keys.Order(), actual.Files.Keys.Order());
        foreach (var (id, file) in expected.Files)
        {
            var read = actual.Files[id];
            Xunit.Assert.Equal((file.Id, file.MimeType, file.Width, file.Height), (read.Id, read.MimeType, read.Width, read.Height));
            Xunit.Assert.Equal(file.Bytes, read.Bytes);
        }
    }
}
