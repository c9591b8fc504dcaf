/*
 * Tests how a scene is embedded in a PNG and read back. A preview is written atomically with the
 * scene and an optional base image, then read with Extract. Other cases cover plain or damaged
 * PNGs, a picture whose base is missing, an image file that cannot be read, change stamps used to
 * pick a free name, element JSON read for the clipboard, and file records cut short.
 */
using System.Text;
using EVRARO.Shot;
using Xunit;

namespace EVRARO.Shot.Tests;

public class ShotFileTests
{
    /// <summary>
    /// Writes a 9×7 preview that carries the scene and base into "a.png" and returns the bytes. A
    /// picture scene from TestFiles.Scene is 8×6, so the preview's size differs from the scene's.
    /// </summary>
    static byte[] Written(TempFolder folder, ShotScene scene, byte[]? basePng)
    {
        var path = folder["a.png"];
        ShotFile.WriteAtomic(path, stream => ShotFile.EmbedTo(stream, TestFiles.Png(9, 7), scene, basePng));
        // Only one file is left in the folder, so the atomic write leaves no temporary file
        // behind.
        Assert.Single(Directory.GetFiles(folder.Path));
        return File.ReadAllBytes(path);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PictureAndBoardReadBackAsWritten(bool board)
    {
        using var folder = new TempFolder();
        var scene = TestFiles.Scene(board);
        // A board gets no base image. A picture gets an 8×6 base that matches the scene built by
        // TestFiles.Scene.
        var basePng = board ? null : TestFiles.Png(8, 6);
        var bytes = Written(folder, scene, basePng);

        // Other programs see the preview's own pixels.
        Assert.Equal((9, 7), PngChunks.Size(bytes));
        // Every chunk, including the embedded ones, reads back marked Intact.
        Assert.True(PngChunks.Read(bytes).All(chunk => chunk.Intact));
        var read = ShotFile.Extract(bytes)!;
        TestFiles.AssertSame(scene, read.Scene);
        // A board reads back with an empty BasePng, not a null one.
        Assert.Equal(basePng ?? [], read.BasePng);
        Assert.Empty(read.Problems);
        Assert.Contains("\"kind\":\"freedraw\"", ShotFile.Serialize(read.Scene));
        // The unknown top-level member "newer" survives the round trip in Extra, and it is the
        // only one there.
        Assert.Equal(["newer"], read.Scene.Extra!.Keys);
    }

    [Fact]
    public void PlainPngCarriesNoScene()
    {
        var png = TestFiles.Png(2, 2);
        // A plain PNG has none of the embedded chunks, so Extract gives null. Bytes that are not a
        // PNG also give null, and no exception is thrown.
        Assert.False(ShotFile.HasOurChunks(png));
        Assert.Null(ShotFile.Extract(png));
        Assert.Null(ShotFile.Extract(Encoding.UTF8.GetBytes("not a png at all")));
    }

    [Fact]
    public void DamagedSceneIsOursButUnreadable()
    {
        using var folder = new TempFolder();
        var bytes = Written(folder, TestFiles.Scene(), TestFiles.Png(8, 6));
        var scene = PngChunks.Read(bytes).First(chunk => chunk.Type == "axSC");
        // XOR with 0x55 always changes the byte three bytes into the axSC data. The chunk stays in
        // the file, but its content no longer reads.
        bytes[bytes.AsSpan().IndexOf(scene.Data.Span) + 3] ^= 0x55;

        // HasOurChunks stays true while Extract gives null, so a caller can tell a damaged scene
        // from a plain picture.
        Assert.True(ShotFile.HasOurChunks(bytes));
        Assert.Null(ShotFile.Extract(bytes));
    }

    [Fact]
    public void PictureWithoutItsBaseIsUnreadable()
    {
        using var folder = new TempFolder();
        // A picture scene needs its base image. With no base, or with an 8×5 base against the 8×6
        // scene, Extract gives null.
        Assert.Null(ShotFile.Extract(Written(folder, TestFiles.Scene(), null)));
        Assert.Null(ShotFile.Extract(Written(folder, TestFiles.Scene(), TestFiles.Png(8, 5))));
    }

    [Fact]
    public void BrokenFileDropsItsImageAndSaysSo()
    {
        using var folder = new TempFolder();
        // NextId is set below the ids already in use, so the test can show that reading raises it.
        var scene = TestFiles.Scene() with { NextId = 2 };
        var bytes = Written(folder, scene, TestFiles.Png(8, 6));
        var file = PngChunks.Read(bytes).First(chunk => chunk.Type == "axFL");
        // Changes one byte 20 bytes before the end of the axFL data, inside the stored image.
        bytes[bytes.AsSpan().IndexOf(file.Data.Span) + file.Data.Length - 20] ^= 0x55;

        // Extract still returns a scene rather than null. What it dropped is reported in Problems.
        var read = ShotFile.Extract(bytes)!;
        // The image goes, and with it the label bound to it; NextId is raised past g3.
        Assert.Equal(["e2"], read.Scene.Elements.Select(e => e.Id));
        Assert.Empty(read.Scene.Files);
        Assert.Equal(4, read.Scene.NextId);
        Assert.Equal(3, read.Problems.Count);
    }

    [Fact]
    public void StampAndClearOfChange()
    {
        using var folder = new TempFolder();
        var path = folder["a.png"];
        // When no file exists the stamp is null. ClearOfChange with a null stamp returns the path
        // unchanged.
        Assert.Null(ShotFile.Stamp(path));
        Assert.Equal(path, ShotFile.ClearOfChange(path, null));
        ShotFile.WriteAtomic(path, [1, 2, 3]);
        var stamp = ShotFile.Stamp(path);
        // Item1 of the stamp is 3, the length of the three bytes just written.
        Assert.Equal(3, stamp!.Value.Item1);
        Assert.Equal(path, ShotFile.ClearOfChange(path, stamp));

        // The file now has four bytes, so it differs from the stamp. "a (2).png" is already taken,
        // so ClearOfChange moves on to "a (3).png".
        File.WriteAllBytes(path, [1, 2, 3, 4]);
        File.WriteAllBytes(folder["a (2).png"], []);
        Assert.Equal(folder["a (3).png"], ShotFile.ClearOfChange(path, stamp));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("[null]")]
    [InlineData("{\"id\":\"e1\"}")]
    [InlineData("[{\"id\":\"e1\",\"kind\":\"nothing\"}]")]
    public void UnreadableElementsAreNull(string json) => Assert.Null(ShotFile.ReadElements(json));

    [Fact]
    public void ClipboardElementsReadBack()
    {
        var elements = TestFiles.Scene().Elements.ToList();
        // Elements serialized with ShotFile.Json options and read back give the same scene
        // serialization as the originals.
        var read = ShotFile.ReadElements(System.Text.Json.JsonSerializer.Serialize(elements, ShotFile.Json))!;
        Assert.Equal(ShotFile.Serialize(TestFiles.Scene()), ShotFile.Serialize(TestFiles.Scene() with { Elements = [.. read] }));
    }

    [Fact]
    public void FileRecordCutShortIsNull()
    {
        var file = TestFiles.Scene().Files.Values.Single();
        // A record is the packed head followed by the file bytes.
        byte[] record = [.. ShotFile.PackFileHead(file), .. file.Bytes];
        Assert.Equal(file.Bytes, ShotFile.UnpackFile(record)!.Bytes);
        // Losing the last byte, or cutting the record to 3 or 6 bytes, makes UnpackFile return
        // null.
        Assert.Null(ShotFile.UnpackFile(record[..^1]));
        Assert.Null(ShotFile.UnpackFile(record[..3]));
        Assert.Null(ShotFile.UnpackFile(record[..6]));
    }
}
