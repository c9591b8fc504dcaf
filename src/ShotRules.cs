/*
 * Decides whether a scene may be used by collecting every rule violation as a readable message,
 * and keeps the scene's next-id counter above the ids already in use. Check runs element by
 * element, then checks text containers, the scene crop and the file table, and it stops early only
 * when the element list or the file table is missing. CheckImage handles image elements that
 * passed the null checks, and Require turns any non-empty result into an exception. Within caps
 * every coordinate, and RaiseNextId never lowers NextId.
 */
using System.Globalization;

namespace EVRARO.Shot;

/// <summary>
/// 장면이 받아들여질 수 있는 모양인지 확인하는 곳이다.
/// <para>
/// 여기에 걸리면 장면은 쓰이지 않는다.
/// </para>
/// </summary>
public static class ShotRules
{
    /// <summary>
    /// 바탕 한 변의 큰 길이다. 이보다 큰 바탕은 쓰이지 않는다.
    /// </summary>
    public const int MaxSide = 32768;

    /// <summary>
    /// 바탕 면적의 상한이다 — 한 변마다 정해져 있어도 곱은 따로 막는다.
    /// </summary>
    public const long MaxArea = 16384L * 16384;

    /// <summary>
    /// 장면이 수로 적는 좌표의 크기이다. 이보다 큰 값은 쓰이지 않는다.
    /// </summary>
    public const double MaxCoordinate = 1e7;

    /// <summary>
    /// 글자 크기 · 선 굵기 · 효과 세기의 상한이다.
    /// </summary>
    public const double MaxStroke = 10_000;

    /// <summary>
    /// A null mask passes; otherwise every ring must exist and every point must pass Within.
    /// </summary>
    private static bool GoodMask(Vec2[][]? mask) =>
        mask is null || mask.All(ring => ring is not null && ring.All(p => Within(p.X) && Within(p.Y)));

    /// <summary>
    /// 장면이 받아들여질 모양인지 확인하고, 찾은 문제를 돌려준다.
    /// </summary>
    public static IReadOnlyList<string> Check(ShotScene scene)
    {
        // Problems are collected rather than thrown, so one call reports every violation at once.
        var problems = new List<string>();
        if (scene.Schema < 1)
        {
            problems.Add("schema 가 1 보다 작다");
        }

        // Board scenes may have a zero or negative base size; other scenes need both sides
        // positive.
        if (!scene.IsBoard && (scene.BaseWidth <= 0 || scene.BaseHeight <= 0))
        {
            problems.Add("바탕 크기가 0 이다");
        }
        // The long cast keeps the product exact for any pair of ints. For example, 20000 by 20000
        // passes the per-side limit, but its area of 400,000,000 exceeds MaxArea (268,435,456), so
        // it is rejected.
        if (scene.BaseWidth > MaxSide || scene.BaseHeight > MaxSide ||
            (long)scene.BaseWidth * scene.BaseHeight > MaxArea)
        {
            problems.Add("바탕이 너무 크다");
        }
        if (!GoodMask(scene.BaseMask))
        {
            problems.Add("바탕 마스크가 잘못됐다");
        }
        // Without an element list or file table, the checks below have nothing to walk, so the
        // method returns early.
        if (scene.Elements.IsDefault)
        {
            problems.Add("도형 목록이 없다");
            return problems;
        }
        if (scene.Files is null)
        {
            problems.Add("파일 표가 없다");
            return problems;
        }

        // Ids seen so far. When a duplicate appears, it is reported once for each repeat after the
        // first.
        var ids = new HashSet<string>();
        foreach (var element in scene.Elements)
        {
            if (element is null)
            {
                problems.Add("빈 도형");
                continue;
            }
            if (string.IsNullOrEmpty(element.Id))
            {
                problems.Add("id 가 빈 도형");
            }
            else if (!ids.Add(element.Id))
            {
                problems.Add("id 가 겹친다 · " + element.Id);
            }
            if (!Enum.IsDefined(element.Kind))
            {
                problems.Add("모르는 도형 종류 · " + element.Id);
            }
            if (!Within(element.X) || !Within(element.Y) || !Within(element.Width) ||
                !Within(element.Height) || !double.IsFinite(element.Angle))
            {
                problems.Add("수가 아니거나 너무 큰 좌표 · " + element.Id);
            }
            if (element.Width < 0 || element.Height < 0)
            {
                problems.Add("크기가 음수 · " + element.Id);
            }
            // Skipping the remaining checks also skips CheckImage for this element.
            if (element.Style is null || element.Text is null || element.Points.IsDefault ||
                element.Pressures.IsDefault || element.GroupIds.IsDefault)
            {
                problems.Add("빠진 값(null) · " + element.Id);
                continue; // 아래 검사가 비어 있는 값을 다시 만지지 않는다
            }
            if (element.Points.Any(p => !Within(p.X) || !Within(p.Y)))
            {
                problems.Add("수가 아니거나 너무 큰 점 · " + element.Id);
            }
            if (!GoodMask(element.Mask))
            {
                problems.Add("마스크가 잘못됐다 · " + element.Id);
            }
            if (element.GroupIds.Any(string.IsNullOrEmpty))
            {
                problems.Add("이름 없는 그룹 · " + element.Id);
            }
            if (element.IsLinear && element.Points.Length < 2)
            {
                problems.Add("점이 둘보다 적은 선 · " + element.Id);
            }
            // 선의 점은 도형 자리에 대한 상대 좌표이므로 첫 점은 (0,0) 이다
            if (element.IsLinear && element.Points.Length > 0 &&
                element.Points[0] != Vec2.Zero)
            {
                problems.Add("첫 점이 (0,0) 이 아닌 선 · " + element.Id);
            }
            // An empty pressure list is allowed. Otherwise there must be exactly one pressure per
            // point.
            if (!element.Pressures.IsEmpty && element.Pressures.Length != element.Points.Length)
            {
                problems.Add("필압 수가 점 수와 다르다 · " + element.Id);
            }
            // The pattern also rejects zero and negatives; the upper bound reuses MaxStroke.
            if (element.FontSize is not (> 0 and <= MaxStroke))
            {
                problems.Add("글자 크기가 범위 밖 · " + element.Id);
            }
            if (element.StepStart is < 0 or > ShotElement.MaxStepNumber)
            {
                problems.Add("딱지 번호가 0~" + ShotElement.MaxStepNumber + " 밖 · " + element.Id);
            }

            var style = element.Style;
            if (style.Opacity is < 0 or > 100)
            {
                problems.Add("불투명도가 0~100 밖 · " + element.Id);
            }
            if (style.Roughness is < 0 or > 2)
            {
                problems.Add("대충 긋기가 0~2 밖 · " + element.Id);
            }
            // The negated form rejects NaN, which a plain "< 0 or > max" test would let through.
            if (!(style.StrokeWidth >= 0 && style.StrokeWidth <= MaxStroke) ||
                !(style.EffectStrength >= 0 && style.EffectStrength <= MaxStroke))
            {
                problems.Add("굵기 · 세기가 범위 밖 · " + element.Id);
            }
            if (style.FontFamily is null ||
                !Enum.IsDefined(style.StrokeAlign) ||
                !Enum.IsDefined(style.FillStyle) || !Enum.IsDefined(style.StrokeStyle) || !Enum.IsDefined(style.Edges) ||
                !Enum.IsDefined(style.ArrowType) || !Enum.IsDefined(style.StartHead) ||
                !Enum.IsDefined(style.EndHead) || !Enum.IsDefined(style.TextAlign) ||
                !Enum.IsDefined(style.Effect))
            {
                problems.Add("모르는 겉모양 값 · " + element.Id);
            }
            // An element crop here only has to hold finite numbers within range. Its fit against
            // the picture is checked in CheckImage.
            if (element.Crop is { } crop && (!Within(crop.X) || !Within(crop.Y) ||
                !Within(crop.Width) || !Within(crop.Height)))
            {
                problems.Add("수가 아닌 이미지 자르기 · " + element.Id);
            }

            if (element.IsImage)
            {
                CheckImage(scene, element, problems);
            }
        }

        // 글자가 붙은 도형은 같은 장면에 있어야 한다
        var known = new Dictionary<string, ShotElement>();
        // TryAdd keeps the first element for a repeated id. Null elements and empty ids never
        // enter the map.
        foreach (var element in scene.Elements)
        {
            var id = element?.Id;
            if (id is { Length: > 0 }) { known.TryAdd(id, element!); }
        }
        // Text may hang only one level deep: the host must exist, must not be the element itself
        // and must not be attached to anything.
        foreach (var element in scene.Elements)
        {
            var container = element?.ContainerId;
            if (container is null) { continue; }
            if (!known.TryGetValue(container, out var host))
            {
                problems.Add("없는 도형에 붙은 글자 · " + element!.Id);
            }
            else if (container == element!.Id || host.ContainerId is not null)
            {
                // 글자가 제 자신이나 다른 글자에 붙을 수는 없다
                problems.Add("겹쳐 붙은 글자 · " + element.Id);
            }
        }

        // The conditions are chained, so a crop that fails the size or number test is not also
        // reported as a board crop or as an oversized frame.
        if (scene.Crop is { } sceneCrop && (!Within(sceneCrop.X) || !Within(sceneCrop.Y) ||
            !(sceneCrop.Width >= 1) || !(sceneCrop.Height >= 1) || !Within(sceneCrop.Width) || !Within(sceneCrop.Height)))
        {
            problems.Add("자르기 영역이 1 보다 작거나 수가 아니다");
        }
        else if (scene.Crop is not null && scene.IsBoard)
        {
            problems.Add("보드에 장면 자르기");
        }
        else if (scene.Crop is { } frame && ShotScene.Beyond(frame, scene.BaseWidth, scene.BaseHeight))
        {
            if (!IsWhole(frame))
            {
                problems.Add("바탕 밖 틀이 정수 픽셀이 아니다");
            }
            else if (!scene.FrameFits(frame))
            {
                problems.Add("틀이 너무 크다");
            }
        }

        // Every key in the file table must equal the Id of the file it maps to.
        foreach (var (id, file) in scene.Files)
        {
            if (id != file.Id)
            {
                problems.Add("파일 표 열쇠와 파일 id 가 다르다 · " + id);
            }
            if (ShotFiles.Problem(file) is { } badFile)
            {
                problems.Add("파일 · " + badFile + " · " + id);
            }
        }
        if (ShotFiles.TotalBytes(scene.Files.Values) > ShotFiles.MaxTotalBytes)
        {
            problems.Add("파일 표가 1GB 를 넘는다");
        }

        return problems;
    }

    /// <summary>
    /// 그림 도형의 파일과 자르기 영역을 확인한다.
    /// </summary>
    private static void CheckImage(ShotScene scene, ShotElement e, List<string> problems)
    {
        // Without a file id or a resolvable file, the size and crop checks are skipped, because
        // the crop is measured against the file.
        if (string.IsNullOrEmpty(e.FileId))
        {
            problems.Add("파일이 없는 이미지 · " + e.Id);
            return;
        }
        var file = scene.FileOf(e);
        if (file is null)
        {
            problems.Add("없는 파일을 가리키는 이미지 · " + e.Id);
            return;
        }
        if (e.Width <= 0 || e.Height <= 0)
        {
            problems.Add("크기가 0 인 이미지 · " + e.Id);
        }
        // The 1e-6 slack absorbs rounding. For example, a crop edge at 100.0000001 on a 100-wide
        // file passes, but one at 100.01 fails.
        if (e.Crop is { } crop && (crop.Width < 1 || crop.Height < 1 || crop.X < 0 || crop.Y < 0 ||
            crop.Right > file.Width + 1e-6 || crop.Bottom > file.Height + 1e-6))
        {
            problems.Add("자르기 영역이 그림 밖인 이미지 · " + e.Id);
        }
    }

    /// <summary>
    /// Rejects NaN and infinities, and any value whose magnitude is above 1e7.
    /// </summary>
    private static bool Within(double value) => double.IsFinite(value) && Math.Abs(value) <= MaxCoordinate;

    /// <summary>
    /// Each field must equal its floor: 3.0 and -2.0 pass, 3.5 fails.
    /// </summary>
    private static bool IsWhole(Box box) =>
        box.X == Math.Floor(box.X) && box.Y == Math.Floor(box.Y) && box.Width == Math.Floor(box.Width) &&
        box.Height == Math.Floor(box.Height);

    /// <summary>
    /// 도형 · 그룹 · 딱지 id 에 쓰인 번호보다 다음 id 가 크도록 올린다.
    /// </summary>
    public static ShotScene RaiseNextId(ShotScene scene)
    {
        // Starts from the current NextId, so the result never goes below it.
        var next = scene.NextId;
        foreach (var element in scene.Elements)
        {
            next = Math.Max(next, Number(element.Id) + 1);
            foreach (var group in element.GroupIds)
            {
                next = Math.Max(next, Number(group) + 1);
            }
            if (ShotLayers.Tag(element) is { } tag)
            {
                next = Math.Max(next, Number(tag) + 1);
            }
        }
        // The same instance is returned when nothing changed.
        return next != scene.NextId ? scene with { NextId = next } : scene;

        // Parses what follows the first character, digits only (NumberStyles.None allows no sign
        // or spaces): "e42" gives 42, so next becomes at least 43, while "e-3" or "x" gives 0.
        // Excluding int.MaxValue keeps the +1 from overflowing.
        static int Number(string id) =>
            id.Length > 1 && int.TryParse(id.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) &&
            n < int.MaxValue ? n : 0;
    }

    /// <summary>
    /// 장면이 받아들여질 만한지 확인한다 — 아니면 ArgumentException 을 던진다.
    /// </summary>
    public static ShotScene Require(ShotScene scene)
    {
        // The thrown message joins all problems with " / ", in the order Check found them.
        var problems = Check(scene);
        if (problems.Count != 0)
        {
            throw new ArgumentException("장면 불변식 · " + string.Join(" / ", problems));
        }
        return scene;
    }
}
