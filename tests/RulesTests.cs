/*
 * Tests the scene rules and related checks: ShotRules.Require and Check on a valid scene and on
 * one fault at a time, RaiseNextId over element, group and layer ids, the schema stamp from
 * ShotMigrations.Upgrade, and the image file id, sniffing and problem checks in ShotImageFile and
 * ShotFiles. Every Check case starts from the same valid scene, Good, and adds or changes exactly
 * one thing, so each should give exactly one problem.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace EVRARO.Shot.Tests;

public class RulesTests
{
    /// <summary>
    /// A 40 by 30 image file shared by the valid scene and the image cases.
    /// </summary>
    static readonly ShotImageFile File = Make.File(40, 30);

    /// <summary>A scene that passes: shapes, a bound label, a line, an image and a whole-pixel frame past the base.</summary>
    static ShotScene Good(params ShotElement[] more) => Make.Scene(
        [Make.Rect("e1"), Make.Image("e2", File), Make.Text("e5", "e1"), Make.Line("e6", new(5, 5), new(20, 9)), .. more], File)
        with { Crop = new Box(-10, -10, 120, 120) };

    [Fact]
    public void RequirePassesAGoodSceneAndThrowsOnABadOne()
    {
        var good = Good();
        // A valid scene is returned as the same instance.
        Assert.Same(good, ShotRules.Require(good));
        // An invalid scene throws ArgumentException, with the problem named in its message.
        var error = Assert.Throws<ArgumentException>(() => ShotRules.Require(good with { BaseHeight = 0 }));
        Assert.Contains("바탕 크기가 0", error.Message);
    }

    [Theory]
    [InlineData("base area", "바탕이 너무 크다")]
    [InlineData("same id", "id 가 겹친다 · e1")]
    [InlineData("nan", "수가 아니거나 너무 큰 좌표 · e3")]
    [InlineData("null", "빠진 값(null) · e3")]
    [InlineData("one point", "점이 둘보다 적은 선 · e3")]
    [InlineData("off origin", "첫 점이 (0,0) 이 아닌 선 · e3")]
    [InlineData("pressures", "필압 수가 점 수와 다르다 · e3")]
    [InlineData("font", "글자 크기가 범위 밖 · e3")]
    [InlineData("step", "딱지 번호가 0~9999 밖 · e3")]
    [InlineData("opacity", "불투명도가 0~100 밖 · e3")]
    [InlineData("enum", "모르는 겉모양 값 · e3")]
    [InlineData("loose label", "없는 도형에 붙은 글자 · e3")]
    [InlineData("label on label", "겹쳐 붙은 글자 · e4")]
    [InlineData("missing file", "없는 파일을 가리키는 이미지 · e3")]
    [InlineData("crop past image", "자르기 영역이 그림 밖인 이미지 · e3")]
    [InlineData("board crop", "보드에 장면 자르기")]
    [InlineData("fractional frame", "바탕 밖 틀이 정수 픽셀이 아니다")]
    [InlineData("file key", "파일 표 열쇠와 파일 id 가 다르다 · wrong")]
    [InlineData("bad file", "파일 · PNG · JPEG 이 아니다")]
    public void CheckNamesTheOneFault(string fault, string problem)
    {
        // Built from JPEG bytes but declared as PNG, with a matching table key, so the only fault
        // is the content against the declared type.
        var bad = ShotImageFile.Create(Make.Jpeg(), ShotFiles.Png, 1, 1);
        // Each case has one fault. A 32768 by 32768 base is too big. A line's first point must be
        // (0,0), so (1,1) is off. There must be one pressure per point. A step start of 10000 is
        // out of range, as is an opacity of 101 or an arrowhead of 99. Labels must be bound to a
        // shape that exists and is not itself a label. An image crop 41 wide overruns the 40-wide
        // file. A board may not have a scene crop. A frame past the base must sit on whole pixels,
        // which -0.5 does not.
        var scene = fault switch
        {
            "base area" => Good() with { BaseWidth = 32768, BaseHeight = 32768 },
            "same id" => Good(Make.Rect("e1")),
            "nan" => Good(Make.Rect("e3") with { X = double.NaN }),
            "null" => Good(Make.Rect("e3") with { Text = null! }),
            "one point" => Good(Make.Line("e3", new Vec2(1, 1))),
            "off origin" => Good(Make.Line("e3", new(1, 1), new(2, 2)) with { Points = [new(1, 1), new(2, 2)] }),
            "pressures" => Good(Make.Line("e3", new(1, 1), new(2, 2)) with { Pressures = [0.5f] }),
            "font" => Good(Make.Text("e3") with { FontSize = 0 }),
            "step" => Good(new ShotElement { Id = "e3", Kind = ShotKind.Step, StepStart = 10000 }),
            "opacity" => Good(Make.Rect("e3") with { Style = new() { Opacity = 101 } }),
            "enum" => Good(Make.Rect("e3") with { Style = new() { EndHead = (ShotArrowhead)99 } }),
            "loose label" => Good(Make.Text("e3", "e9")),
            "label on label" => Good(Make.Text("e3", "e1"), Make.Text("e4", "e3")),
            "missing file" => Good(Make.Image("e3", File) with { FileId = "nope" }),
            "crop past image" => Good(Make.Image("e3", File) with { Crop = new Box(0, 0, 41, 30) }),
            "board crop" => ShotScene.Board() with { Crop = new Box(0, 0, 10, 10) },
            "fractional frame" => Good() with { Crop = new Box(-0.5, 0, 50, 50) },
            "file key" => Good() with { Files = Good().Files.Add("wrong", File) },
            "bad file" => Good() with { Files = Good().Files.Add(bad.Id, bad) },
            _ => throw new ArgumentException(fault),
        };
        // Check returns a list of problems, and Assert.Single checks that each fault gives exactly
        // one.
        Assert.Contains(problem, Assert.Single(ShotRules.Check(scene)));
    }

    [Fact]
    public void RaiseNextIdPassesElementGroupAndLayerNumbers()
    {
        var scene = ShotScene.Empty(10, 10) with
        {
            Elements = [Make.Rect("e4") with { GroupIds = ["g9"] }, ShotLayers.WithTag(Make.Rect("e5"), "e12"), Make.Rect("x")],
        };
        // The highest number among the element, group and layer tag ids is 12, from the tag e12,
        // so NextId becomes 13; the id x has no number and is ignored.
        Assert.Equal(13, ShotRules.RaiseNextId(scene).NextId);
        var ahead = scene with { NextId = 50 };
        // A NextId already ahead is left alone and the same scene comes back.
        Assert.Same(ahead, ShotRules.RaiseNextId(ahead));
    }

    [Theory]
    [InlineData("{}", 1)]
    [InlineData("""{"schema":0,"elements":[]}""", 1)]
    [InlineData("""{"schema":3}""", 3)]
    public void UpgradeStampsSchemaOne(string json, int schema)
    {
        // A schema that is missing or 0 becomes 1, and a later schema such as 3 is kept.
        var scene = ShotMigrations.Upgrade(JsonNode.Parse(json)!.AsObject());
        Assert.Equal(schema, (int)scene["schema"]!);
    }

    [Fact]
    public void CreateIdsAFileByItsBytes()
    {
        var file = ShotImageFile.Create(Make.Png(), ShotFiles.Png, 4, 3);
        // The id is 16 lowercase hex characters, taken from the bytes alone: the same bytes with a
        // different size give the same id, and padded bytes give a different one.
        Assert.Matches("^[0-9a-f]{16}$", file.Id);
        Assert.Equal(file.Id, ShotImageFile.Create(Make.Png(), ShotFiles.Png, 8, 8).Id);
        Assert.NotEqual(file.Id, Make.File(4, 3, pad: 9).Id);
        Assert.Null(ShotFiles.Problem(file));
    }

    [Theory]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, ShotFiles.Png)]
    [InlineData(new byte[] { 0xFF, 0xD8, 0xFF }, ShotFiles.Jpeg)]
    [InlineData(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A }, null)]
    [InlineData(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0, 0 }, null)]
    public void SniffKnowsPngAndJpegBySignature(byte[] bytes, string? mime) => Assert.Equal(mime, ShotFiles.Sniff(bytes));

    [Theory]
    [InlineData(0, "png", 10, 10, "빈 그림")]
    [InlineData(8, "png", 0, 10, "그림 크기가 0")]
    [InlineData(8, "png", 32769, 1, "그림이 너무 크다")]
    [InlineData(8, "png", 32768, 32768, "그림이 너무 크다")]
    [InlineData(8, "jpeg", 10, 10, "PNG · JPEG 이 아니다")]
    public void ProblemRefusesABadFile(int pad, string bytes, int width, int height, string problem)
    {
        // Cases: empty data, a zero side, a side of 32769, and 32768 by 32768 are each refused;
        // JPEG bytes declared as PNG are refused for their content.
        var data = pad == 0 ? [] : bytes == "png" ? Make.Png(pad) : Make.Jpeg(pad);
        Assert.Equal(problem, ShotFiles.Problem(new ShotImageFile("x", ShotFiles.Png, width, height, data)));
    }
}
