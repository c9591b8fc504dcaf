/*
 * Draws the board file icon with WPF at any pixel size, packs a fixed set of sizes into an ICO
 * byte array, and registers the .axb extension for the current user. Render draws a circle badge
 * for sizes up to 32 and a folded-page document above that. Small caches the 32px render, and
 * IcoBytes renders each entry of Sizes as a PNG frame. EnsureFileType writes that ICO once to a
 * versioned file under local application data, writes only the registry values that differ, and
 * asks the shell to refresh associations only when something changed.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using WColor = System.Windows.Media.Color;

namespace EVRARO.Shot;

/// <summary>
/// .axb — "EVRARO 보드", AXI의 자기 문서 타입. 아이콘·연결.
///
/// 아이콘은 크기별로 그린다: 32px 이하는 원 배지, 그 위는 접힌 모서리 문서.
/// </summary>
public static class AxbIcon
{
    /// <summary>
    /// The version is part of the ICO file name, and an existing file with that name is never
    /// rewritten; raising it makes EnsureFileType write a fresh file and point DefaultIcon at it.
    /// </summary>
    const int Version = 1;                       // 그림이 바뀌면 올려 새 파일명으로 쓴다
    /// <summary>
    /// Filled on the first read of Small and reused after that.
    /// </summary>
    static ImageSource? _small;

    /// <summary>32px 보드 아이콘 — 보드를 나타내는 UI 이미지의 단일 출처.</summary>
    public static ImageSource Small => _small ??= Render(32);

    /// <summary>한 크기의 아이콘 그림 — 32px 이하는 배지, 그 위는 문서.</summary>
    public static BitmapSource Render(int size)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // With this boundary, Render(32) is still a badge and Render(40), the next ICO size,
            // is the first document drawing.
            if (size <= 32) DrawBadge(dc, size);
            else DrawDocument(dc, size);
        }
        // At 96 DPI one device-independent unit is one pixel, so the drawing coordinates map
        // directly onto the size-by-size bitmap.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable, so the one cached Small instance can be shared.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Each entry becomes one ICO frame, in this order; 256 is the largest size a directory entry
    /// can express, and it is written there as 0.
    /// </summary>
    static readonly int[] Sizes = [16, 20, 24, 32, 40, 48, 64, 96, 128, 256];

    /// <summary>32px 이하 도형 — 주 색 원 안에 흰 X.</summary>
    static void DrawBadge(DrawingContext dc, double size)
    {
        // The radius is half the size, shrunk by half a pixel to keep the edge inside the bitmap;
        // at 16px the centre is (8, 8) and the radius is 7.5.
        var r = size / 2;
        dc.DrawEllipse(new SolidColorBrush(Blue), null, new System.Windows.Point(r, r), r - 0.5, r - 0.5);
        // The stroke is 13% of the size but never below 1.6: 2.08 at 16px, while at 12px the 1.6
        // floor applies.
        var pen = new Pen(System.Windows.Media.Brushes.White, Math.Max(1.6, size * 0.13)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The X runs from 33% to 67% of the size on both axes, which is 5.28 to 10.72 at 16px.
        var inset = size * 0.33;
        var outset = size * 0.67;
        dc.DrawLine(pen, new System.Windows.Point(inset, inset), new System.Windows.Point(outset, outset));
        dc.DrawLine(pen, new System.Windows.Point(outset, inset), new System.Windows.Point(inset, outset));
    }

    static readonly WColor Rim = WColor.FromRgb(43, 168, 224);
    static readonly WColor Body = WColor.FromRgb(31, 79, 163);
    static readonly WColor Fold = WColor.FromRgb(23, 63, 134);
    static readonly WColor Title = WColor.FromRgb(130, 214, 244);
    public static readonly WColor Blue = WColor.FromRgb(30, 123, 242);

    /// <summary>
    /// 32px 초과 — 오른쪽 위 모서리가 접힌 문서. 96px 이상이면 위에 제목 두 줄을 쓰고,
    /// 아래에는 AXB 띠를 그린다. 서체는 Segoe UI.
    /// </summary>
    static void DrawDocument(DrawingContext dc, double size)
    {
        // Coordinates are laid out on a 256-unit grid and scaled by u; at 48px u is 0.1875, so the
        // page's left edge at 34 units lands at 6.375px.
        var u = size / 256;
        var stroke = 13 * u;
        var left = 34 * u;
        var topEdge = 8 * u;
        var right = 222 * u;
        var bottom = 248 * u;
        // cut is the leg length of the diagonal cut at the top right; round is the radius of the
        // other three corners.
        var cut = 58 * u;
        var round = 24 * u;

        // 몸 — 접힌 모서리(오른쪽 위)만 잘린 둥근 사각
        var page = new StreamGeometry();
        using (var doc = page.Open())
        {
            // The outline starts just right of the top-left rounding and runs to the cut. It takes
            // the diagonal down to the right edge, then rounds the bottom-right, bottom-left and
            // top-left corners clockwise back to the start. The figure is filled and closed.
            doc.BeginFigure(new System.Windows.Point(left + round, topEdge), true, true);
            doc.LineTo(new System.Windows.Point(right - cut, topEdge), true, true);
            doc.LineTo(new System.Windows.Point(right, topEdge + cut), true, true);
            doc.LineTo(new System.Windows.Point(right, bottom - round), true, true);
            doc.ArcTo(new System.Windows.Point(right - round, bottom), new System.Windows.Size(round, round), 0, false, SweepDirection.Clockwise, true, true);
            doc.LineTo(new System.Windows.Point(left + round, bottom), true, true);
            doc.ArcTo(new System.Windows.Point(left, bottom - round), new System.Windows.Size(round, round), 0, false, SweepDirection.Clockwise, true, true);
            doc.LineTo(new System.Windows.Point(left, topEdge + round), true, true);
            doc.ArcTo(new System.Windows.Point(left + round, topEdge), new System.Windows.Size(round, round), 0, false, SweepDirection.Clockwise, true, true);
        }
        page.Freeze();
        dc.DrawGeometry(new SolidColorBrush(Body), new Pen(new SolidColorBrush(Rim), stroke) { LineJoin = PenLineJoin.Round }, page);

        // 접힘 — 잘린 칸에 그려진 삼각 그림자
        var triangle = new StreamGeometry();
        using (var fold = triangle.Open())
        {
            // The fold fills the space under the diagonal: straight down from the cut's top point,
            // a 10-unit rounded corner, right to the page edge, then closed back along the
            // diagonal.
            fold.BeginFigure(new System.Windows.Point(right - cut, topEdge), true, true);
            fold.LineTo(new System.Windows.Point(right - cut, topEdge + cut - 10 * u), true, true);
            fold.ArcTo(new System.Windows.Point(right - cut + 10 * u, topEdge + cut), new System.Windows.Size(10 * u, 10 * u), 0, false, SweepDirection.Counterclockwise, true, true);
            fold.LineTo(new System.Windows.Point(right, topEdge + cut), true, true);
        }
        triangle.Freeze();
        // It is drawn after the page, so its darker fill and thinner rim lie on top of the page
        // outline at that corner.
        dc.DrawGeometry(new SolidColorBrush(Fold), new Pen(new SolidColorBrush(Rim), stroke * 0.8) { LineJoin = PenLineJoin.Round }, triangle);

        var semiBoldFace = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);
        var boldFace = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);
        if (size >= 96)
        {
            // This centre is shifted left by 0.175 of the cut so the first title line clears the
            // fold; at 256px it is 117.85 instead of 128.
            var titleCenter = (left + right - cut * 0.35) / 2;
            Text(dc, "EVRARO", semiBoldFace, 60 * u, Title, titleCenter, 26 * u);
            Text(dc, "CANVAS", semiBoldFace, 36 * u, Title, (left + right) / 2, 94 * u);
        }
        var bandTop = size >= 96 ? 150 * u : 120 * u;      // ≥96px는 EVRARO·CANVAS 자리, 그 아래는 빈 칸에
        var bandBottom = bottom - 26 * u;
        var bandLeft = left + 24 * u;
        var bandRight = right - 24 * u;
        dc.DrawRoundedRectangle(new SolidColorBrush(Rim), null, new Rect(bandLeft, bandTop, bandRight - bandLeft, bandBottom - bandTop), 10 * u, 10 * u);
        // The font size is 82% of the band height, and the text top sits 56% of that height above
        // the band's middle. At 256px the band spans 150 to 222, giving a size of 59.04 and a top
        // of 145.68.
        Text(dc, "AXB", boldFace, (bandBottom - bandTop) * 0.82, System.Windows.Media.Colors.White, (bandLeft + bandRight) / 2, (bandTop + bandBottom) / 2 - (bandBottom - bandTop) * 0.56);
    }

    static void Text(DrawingContext dc, string text, Typeface face, double em, WColor color, double centerX, double top)
    {
        // pixelsPerDip is 1, which matches the 96 DPI bitmap.
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, em, new SolidColorBrush(color), 1);
        // Subtracting half the measured width centres the text on centerX; top is the upper edge
        // of the text box, not the baseline.
        dc.DrawText(ft, new System.Windows.Point(centerX - ft.Width / 2, top));
    }

    /// <summary>크기별 그림을 PNG 조각으로 묶은 .ico.</summary>
    public static byte[] IcoBytes()
    {
        // Each size is rendered and encoded as its own PNG in memory, and the list keeps the order
        // of Sizes so the directory entries and the data line up.
        var frames = Sizes.Select(size =>
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Render(size)));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return (size, ms.ToArray());
        }).ToList();

        using var output = new MemoryStream();
        using var w = new BinaryWriter(output);
        // A six-byte header comes first, then one 16-byte directory entry per frame; BinaryWriter
        // writes little-endian, as the ICO format expects.
        w.Write((ushort)0);                          // reserved
        w.Write((ushort)1);                          // type: icon
        w.Write((ushort)frames.Count);
        // Image data starts after the header and directory. With ten sizes the first PNG begins at
        // byte 6 + 160 = 166, and each later offset adds the length of the PNG before it.
        var offset = 6 + 16 * frames.Count;
        foreach (var (size, data) in frames)
        {
            w.Write((byte)(size >= 256 ? 0 : size)); // 256은 0으로 적는다
            w.Write((byte)(size >= 256 ? 0 : size));
            // A zero palette count and a reserved zero byte come first, followed by one colour
            // plane and 32 bits per pixel.
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((ushort)1);
            w.Write((ushort)32);
            w.Write(data.Length);
            w.Write(offset);
            offset += data.Length;
        }
        // Data goes out in directory order, so each entry's offset points at its own PNG.
        foreach (var (_, data) in frames) w.Write(data);
        w.Flush();
        return output.ToArray();
    }

    /// <summary>ICO를 만들어 두고 현재 사용자에 .axb 연결을 쓴다.</summary>
    public static void EnsureFileType()
    {
        // Only the three filtered exception types are logged and swallowed; any other exception
        // reaches the caller.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRARO");
            var icon = Path.Combine(dir, $"axb-v{Version}.ico");
            if (!File.Exists(icon))
            {
                Directory.CreateDirectory(dir);
                ShotFile.WriteAtomic(icon, IcoBytes(), syncDirectory: true);
            }

            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes")!;
            using var assoc = classes.CreateSubKey(".axb")!;
            // The extension key's default value names the ProgId that owns .axb.
            var current = assoc.GetValue(null) as string;
            if (!string.IsNullOrEmpty(current) && current != ProgId)
                return;                             // 다른 앱이 .axb를 이미 가져갔다 — 뺏지 않는다
            // This flag records whether any value was actually written, and the shell notification
            // at the end depends on it.
            var changed = false;
            if (current != ProgId) { assoc.SetValue(null, ProgId); changed = true; }

            using var prog = classes.CreateSubKey(ProgId)!;
            if (prog.GetValue(null) as string != "PELTAVIA 보드") { prog.SetValue(null, "PELTAVIA 보드"); changed = true; }
            using (var def = prog.CreateSubKey("DefaultIcon")!)
            {
                // The quoted ICO path is followed by index 0, the first icon in the file.
                var want = $"\"{icon}\",0";
                if (def.GetValue(null) as string != want) { def.SetValue(null, want); changed = true; }
            }

            // 정본 설치 경로(…/PELTAVIA/current/PELTAVIA.exe)가 아니면 쓰지 않는다 — dev/portable은 명령줄의 파일을 받지 않는다.
            var command = OpenCommand(Environment.ProcessPath, File.Exists);
            // For any other process location the open command key is left untouched, neither
            // written nor removed.
            if (command is not null)
            {
                using var cmd = prog.CreateSubKey(@"shell\open\command")!;
                if (cmd.GetValue(null) as string != command)
                { cmd.SetValue(null, command); changed = true; }
            }

            // 값이 바뀌었을 때만 알린다
            if (changed) SHChangeNotify(0x08000000 /*SHCNE_ASSOCCHANGED*/, 0, default, default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // 아이콘은 실행의 조건이 아니다 — 잠긴 레지스트리에서 앱이 죽지 않는다
            CrashGuard.Log("axb-filetype", ex);
        }
    }

    /// <summary>셸에 등록하는 .axb 문서 타입 이름.</summary>
    const string ProgId = "EVRARO.Board";

    /// <summary>.axb 여는 명령줄 — 업데이트가 갈아 넣을 정본 설치본에서만: dev·portable은 이 명령으로 받은 파일을 열지 않는다.</summary>
    internal static string? OpenCommand(string? processPath, Func<string, bool> exists)
    {
        // A command is returned only when all of these hold: the executable has the expected name,
        // it sits in a folder named current, that folder holds neither dev.mode nor portable.mode,
        // and the parent folder holds Update.exe. Any failed check returns null. File checks go
        // through exists, which EnsureFileType sets to File.Exists.
        if (string.IsNullOrEmpty(processPath) ||
            !string.Equals(Path.GetFileName(processPath), "PELTAVIA.exe", StringComparison.OrdinalIgnoreCase)) return null;
        var dir = Path.GetDirectoryName(processPath);
        if (dir is null || !string.Equals(Path.GetFileName(dir), "current", StringComparison.OrdinalIgnoreCase)) return null;
        if (exists(Path.Combine(dir, "dev.mode")) || exists(Path.Combine(dir, "portable.mode"))) return null;
        var appRoot = Path.GetDirectoryName(dir);                  // …/PELTAVIA
        if (appRoot is null || !exists(Path.Combine(appRoot, "Update.exe"))) return null;   // 정본 설치의 모양
        // The shell replaces the quoted %1 with the opened file's path.
        return $"\"{processPath}\" \"%1\"";
    }

    /// <summary>
    /// It is called only to broadcast an association change, and no result or error code is read.
    /// </summary>
    [DllImport("shell32.dll", SetLastError = false)]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
