/*
 * Adjusts BGRA pixel buffers. Point adjustments (levels, curves, brightness/contrast, exposure,
 * invert) are turned into one 256-entry table per colour channel. Colour adjustments
 * (hue/saturation, colour balance, desaturate) are computed per pixel through HSL. Apply blends
 * each result with the source by a per-pixel mask scaled by amount, and copies alpha from the
 * source on every path. Chain runs several steps by alternating between two buffers. Histogram and
 * AutoRange supply the counts and black/white points for automatic levels.
 */
namespace EVRARO.Shot;

public static class ShotAdjust
{
    /// <summary>
    /// 그림에 조정 하나를 입힌다. source와 target은 BGRA 그대로다.
    /// mask(화소마다 0~255)와 amount(0~100)만큼 원본과 섞고, 알파는 원본 그대로 둔다.
    /// </summary>
    public static void Apply(ShotAdjustment a, byte[] source, byte[] target, int width, int height, byte[]? mask = null,
        CancellationToken cancel = default, int amount = 100)
    {
        // All code below reads the value returned by Safe, not the caller's argument.
        a = a.Safe();
        int count = width * height * 4;
        // Buffers may be larger than the image; bytes past count are never read or written.
        if (source.Length < count || target.Length < count)
            throw new ArgumentException("버퍼가 그림보다 작다");
        // The mask holds one byte per pixel, in the same row-major order as the image.
        if (mask != null && mask.Length < width * height)
            throw new ArgumentException("마스크가 그림보다 작다");
        // An out-of-range amount is clamped rather than rejected.
        amount = Math.Clamp(amount, 0, 100);
        // The shortcut copies all four bytes, alpha included, so target still mirrors source.
        if (a.IsIdentity || amount == 0)
        {
            Buffer.BlockCopy(source, 0, target, 0, count);
            return;
        }
        // A cancelled token makes Parallel.For throw OperationCanceledException, and target may
        // then be left partly written.
        var options = new ParallelOptions { CancellationToken = cancel };
        // 표로 만들 수 있는 점 변환은 채널마다 256칸 표로 돈다
        var lut = Tables(a);
        // Tables returns null for hue/saturation, colour balance, desaturate and any other kind
        // without a table, so those kinds fall through to the per-pixel loop below.
        if (lut != null)
        {
            // The table rows are in B, G, R order, the same order as the bytes of each pixel.
            byte[] b = lut[0], g = lut[1], r = lut[2];
            Parallel.For(0, height, options, y =>
            {
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    int m = (mask != null ? mask[row + x] : 255);
                    // The amount scales the mask weight with rounding, e.g. mask 255 at amount 50
                    // gives (12750 + 50) / 100 = 128.
                    if (amount < 100) m = (m * amount + 50) / 100;
                    int i = (row + x) * 4;
                    // A zero weight copies the pixel untouched instead of computing a result that
                    // would be discarded.
                    if (m == 0) Copy(source, target, i);
                    else Put(source, target, i, b[source[i]], g[source[i + 1]], r[source[i + 2]], m);
                }
            });
            return;
        }
        Parallel.For(0, height, options, y =>
        {
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                int m = mask != null ? mask[row + x] : 255;
                if (amount < 100) m = (m * amount + 50) / 100;
                int i = (row + x) * 4;
                if (m == 0) { Copy(source, target, i); continue; }
                // The channels are normalised to 0–1 so the HSL helpers can work in floating
                // point.
                double b = source[i] / 255.0, g = source[i + 1] / 255.0, r = source[i + 2] / 255.0;
                // Kinds not listed leave the channels as read, and ToByte maps k/255 back to k, so
                // such pixels come out unchanged.
                switch (a.Kind)
                {
                    case ShotAdjustKind.HueSaturation:   HueSaturation(a, ref r, ref g, ref b); break;
                    case ShotAdjustKind.ColorBalance:    ColorBalance(a, ref r, ref g, ref b); break;
                    case ShotAdjustKind.Desaturate:
                        // Desaturate uses HSL lightness, the midpoint of max and min: r=1, g=0.5,
                        // b=0 gives 0.5 for all three.
                        double gray = (Math.Max(r, Math.Max(g, b)) + Math.Min(r, Math.Min(g, b))) / 2;
                        r = g = b = gray;
                        break;
                }
                Put(source, target, i, ToByte(b), ToByte(g), ToByte(r), m);
            }
        });
    }

    /// <summary>
    /// 조정을 차례로 한 겹씩 붙인다. 단계마다 target과 spare를 번갈아 쓰되, 마지막 단계가 target에 떨어지게 고른다.
    /// </summary>
    public static void Chain(IReadOnlyList<ShotAdjustStep> steps, byte[] source, byte[] target, byte[] spare, int width, int height,
        CancellationToken cancel = default)
    {
        // An empty list still fills target, with a plain copy of source.
        if (steps.Count == 0)
        {
            Buffer.BlockCopy(source, 0, target, 0, width * height * 4);
            return;
        }
        byte[] from = source;
        for (int i = 0; i < steps.Count; i++)
        {
            // The parity counts back from the last step, so it always lands in target: with 3
            // steps the outputs go to target, spare, target.
            byte[] into = (steps.Count - 1 - i) % 2 == 0 ? target : spare;
            Apply(steps[i].Value, from, into, width, height, steps[i].Mask, cancel, steps[i].Amount);
            // Each later step reads the previous output, so source is only read by the first step.
            from = into;
        }
    }

    /// <summary>(조정, 마스크) 쌍의 줄을 그대로 붙인다</summary>
    public static void Chain(IReadOnlyList<(ShotAdjustment, byte[]?)> steps, byte[] source, byte[] target, byte[] spare,
        int width, int height, CancellationToken cancel = default)
        => Chain(steps.Select(s => new ShotAdjustStep(s.Item1, s.Item2, 100)).ToList(), source, target, spare, width, height, cancel);

    private static void Copy(byte[] s, byte[] t, int i)
    {
        t[i] = s[i]; t[i + 1] = s[i + 1]; t[i + 2] = s[i + 2]; t[i + 3] = s[i + 3];
    }

    /// <summary>
    /// Moves each colour byte toward the adjusted value by mask/255 with rounding: s=100, b=200,
    /// mask=128 gives 100 + (12800 + 127) / 255 = 150.
    /// </summary>
    private static void Put(byte[] s, byte[] t, int i, byte b, byte g, byte r, int mask)
    {
        if (mask >= 255)
        {
            t[i] = b; t[i + 1] = g; t[i + 2] = r;
        }
        else
        {
            t[i] = (byte)(s[i] + ((b - s[i]) * mask + 127) / 255);
            t[i + 1] = (byte)(s[i + 1] + ((g - s[i + 1]) * mask + 127) / 255);
            t[i + 2] = (byte)(s[i + 2] + ((r - s[i + 2]) * mask + 127) / 255);
        }
        // Alpha is always taken from the source, whatever the mask.
        t[i + 3] = s[i + 3];
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 0.5·255 = 127.5 becomes 128; the clamp
    /// absorbs results outside 0–1.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255.0), 0, 255);

    /// <summary>
    /// 0~255 입력을 0~255 출력으로 보낸 표, 채널마다 한 줄 — [BGR][0~255].
    /// 표로 만들 수 없는 조정이면 null이다.
    /// </summary>
    public static byte[][]? Tables(ShotAdjustment a)
    {
        // These point functions ignore the channel argument, so all three rows come out identical;
        // Invert, for example, maps 0 to 255.
        Func<double, int, double>? point = a.Kind switch
        {
            ShotAdjustKind.BrightnessContrast => (v, _) => BrightnessContrast(a, v),
            ShotAdjustKind.Exposure => (v, _) => Exposure(a, v),
            ShotAdjustKind.Invert => (v, _) => 1 - v,
            _ => null,
        };
        var result = new byte[3][];
        // Index 0 of Levels and Curves is the master table. Because the result rows are B, G, R,
        // rows 0, 1 and 2 take indexes 3, 2 and 1.
        int[] plane = [3, 2, 1];
        if (a.Kind is ShotAdjustKind.Levels or ShotAdjustKind.Curves)
        {
            // 채널 표를 먼저 거치고 주 표를 나중에 거친다
            byte[] master = a.Kind == ShotAdjustKind.Levels ? LevelsTable(a.Levels[0]) : CurveTable(a.Curves[0]);
            for (int ch = 0; ch < 3; ch++)
            {
                byte[] own = a.Kind == ShotAdjustKind.Levels ? LevelsTable(a.Levels[plane[ch]]) : CurveTable(a.Curves[plane[ch]]);
                var t = new byte[256];
                // The composition applies the channel table first and the master table second.
                for (int i = 0; i < 256; i++) t[i] = master[own[i]];
                result[ch] = t;
            }
            return result;
        }
        // Any kind that has neither a point function nor a Levels/Curves table yields null.
        if (point == null) return null;
        for (int ch = 0; ch < 3; ch++)
        {
            var t = new byte[256];
            // Each table entry samples the function at i/255 and rounds it back to a byte.
            for (int i = 0; i < 256; i++) t[i] = ToByte(point(i / 255.0, ch));
            result[ch] = t;
        }
        return result;
    }

    private static double BrightnessContrast(ShotAdjustment a, double v)
    {
        double brightness = Math.Clamp(a.Brightness, -150, 150) / 150.0;
        // The brightness slider of ±150 becomes ±1, and the gamma below uses the exponent
        // 2^(-1.2·brightness). At +150, 0.25 rises to about 0.55.
        double contrast = Math.Clamp(a.Contrast, -50, 100) / 100.0;
        // 레거시: 중점을 축으로 한 곱셈과 밝기 덧셈
        if (a.Legacy)
        {
            // The legacy slope grows without bound up to a cap of 100 at contrast 1, and is 0.5 at
            // contrast -0.5.
            double slope = contrast >= 0 ? 1 / Math.Max(0.01, 1 - contrast * 0.99) : 1 + contrast;
            return (v - 0.5) * slope + 0.5 + a.Brightness / 255.0;
        }
        // 밝기: 감마 곡선
        if (brightness != 0)
            v = Math.Pow(v, Math.Pow(2, -brightness * 1.2));
        // 대비: 양수면 중점 둘레의 S자 곡선, 음수면 중점 쪽으로 좁힌다
        if (contrast != 0)
        {
            // At contrast 1, k=4 and 0.25 maps to 0.5·0.5^4 ≈ 0.031. At -0.5 the slope is 0.5, so
            // 0 maps to 0.25.
            double k = contrast >= 0 ? 1 + contrast * 3 : 1 + contrast;
            if (contrast >= 0)
                v = v < 0.5 ? 0.5 * Math.Pow(2 * v, k) : 1 - 0.5 * Math.Pow(2 * (1 - v), k);
            else
                v = 0.5 + (v - 0.5) * k;
        }
        return v;
    }

    /// <summary>
    /// 노출: 선형 빛으로 풀어 2^노출을 곱하고 오프셋·감마를 건 뒤 sRGB로 되돌린다.
    /// </summary>
    private static double Exposure(ShotAdjustment a, double v)
    {
        // Decodes sRGB to linear light with the standard piecewise curve.
        double L = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        // For example, at exposure +1, 0.5 decodes to about 0.214, doubles to 0.428 and re-encodes
        // to about 0.686.
        L = L * Math.Pow(2, Math.Clamp(a.Exposure, -20, 20)) + Math.Clamp(a.Offset, -0.5, 0.5);
        L = Math.Max(0, L);
        // The gamma is applied as 1/gamma after negatives are cut to 0, so Pow never sees a
        // negative base.
        L = Math.Pow(L, 1.0 / Math.Clamp(a.Gamma, 0.01, 9.99));
        // Capping at 1 before re-encoding keeps the sRGB result within 0–1.
        L = Math.Min(1, L);
        return L <= 0.0031308 ? L * 12.92 : 1.055 * Math.Pow(L, 1.0 / 2.4) - 0.055;
    }

    /// <summary>
    /// 레벨: 입력을 검은끝·흰끝으로 펼치고 감마(중간음)를 누른 뒤 출력 범위로 옮긴다. 출력 흰끝이
    /// 출력 검은끝보다 낮으면 뒤집힌다.
    /// </summary>
    public static byte[] LevelsTable(ShotLevels l)
    {
        var lut = new byte[256];
        // Keeping iw at least ib+2 guarantees a nonzero divisor below.
        int ib = Math.Clamp(l.InBlack, 0, 253), iw = Math.Clamp(l.InWhite, ib + 2, 255);
        double gamma = Math.Clamp(l.Gamma, 0.01, 9.99);
        int ob = Math.Clamp(l.OutBlack, 0, 255), ow = Math.Clamp(l.OutWhite, 0, 255);
        for (int i = 0; i < 256; i++)
        {
            double x = Math.Clamp((i - ib) / (double)(iw - ib), 0, 1);
            x = Math.Pow(x, 1.0 / gamma);
            // With ib=50, iw=200, gamma 1 and output 0–255, input 125 gives 0.5 and then 127.5,
            // which rounds to 128.
            lut[i] = (byte)Math.Clamp((int)Math.Round(ob + x * (ow - ob)), 0, 255);
        }
        return lut;
    }

    /// <summary>
    /// 곡선: 제어점을 자연 입방 스플라인으로 이어 256칸 표로. 제어점이 없으면 그대로, 하나면 수평선이다.
    /// 점 둘은 스플라인이 직선이 된다. 첫 점 앞과 끝 점 뒤는 평평하다.
    /// </summary>
    public static byte[] CurveTable((int X, int Y)[] points)
    {
        // Keeping one point per X gives nonzero segment widths, so no division below divides by
        // zero.
        var p = points.GroupBy(q => q.X).Select(g => g.Last()).OrderBy(q => q.X).ToArray(); // X 중복은 뒤가 이긴다
        var lut = new byte[256];
        if (p.Length == 0) { for (int i = 0; i < 256; i++) lut[i] = (byte)i; return lut; }
        // A single point maps every input to its clamped Y.
        if (p.Length == 1) { Array.Fill(lut, (byte)Math.Clamp(p[0].Y, 0, 255)); return lut; }
        int n = p.Length;
        double[] x = p.Select(q => (double)q.X).ToArray(), yy = p.Select(q => (double)q.Y).ToArray();
        // 이계도함수 m_i (i=1..n-2)를 연립으로 푼다 — 양 끝은 0
        var m = new double[n];
        // With two points the second derivatives stay 0, so the formula below reduces to linear
        // interpolation.
        if (n > 2)
        {
            double[] h = new double[n], d = new double[n], dl = new double[n], rhs = new double[n];
            // Row i of the tridiagonal system has subdiagonal h0, diagonal 2(h0+h1) and
            // superdiagonal h1.
            for (int i = 1; i < n - 1; i++)
            {
                double h0 = x[i] - x[i - 1], h1 = x[i + 1] - x[i];
                h[i] = h0; d[i] = 2 * (h0 + h1); dl[i] = h1;
                rhs[i] = 6 * ((yy[i + 1] - yy[i]) / h1 - (yy[i] - yy[i - 1]) / h0);
            }
            // Forward elimination removes each subdiagonal using the already-reduced row above it.
            for (int i = 2; i < n - 1; i++) // 소거
            {
                double w = h[i] / d[i - 1];
                d[i] -= w * dl[i - 1]; rhs[i] -= w * rhs[i - 1];
            }
            // Back substitution starts at the last interior row, where no m[i+1] term exists.
            for (int i = n - 2; i >= 1; i--) // 거슬러 올라감
                m[i] = (rhs[i] - (i + 1 < n - 1 ? dl[i] * m[i + 1] : 0)) / d[i];
        }
        int seg = 0;
        for (int t = 0; t < 256; t++)
        {
            double v;
            // Inputs left of the first point or right of the last take that point's Y.
            if (t <= x[0]) v = yy[0];
            else if (t >= x[n - 1]) v = yy[n - 1];
            else
            {
                while (seg < n - 2 && t > x[seg + 1]) seg++;
                // Because t only increases, seg only moves forward. With points (0,0) and
                // (255,255), t=128 gives a=127, b=128 and the value 128.
                double w = x[seg + 1] - x[seg], a = x[seg + 1] - t, b = t - x[seg];
                v = m[seg] * a * a * a / (6 * w) + m[seg + 1] * b * b * b / (6 * w)
                  + (yy[seg] / w - m[seg] * w / 6) * a + (yy[seg + 1] / w - m[seg + 1] * w / 6) * b;
            }
            // Y values are not clamped on input, so the clamp here keeps spline overshoot and
            // out-of-range points in byte range.
            lut[t] = (byte)Math.Clamp((int)Math.Round(v), 0, 255);
        }
        return lut;
    }

    /// <summary>
    /// 색조·채도·밝기 — 색조와 채도는 HSL에서 바꾼다. 밝기는 양수면 흰색 쪽으로 섞고,
    /// 음수면 곱해서 어둡게 한다.
    /// </summary>
    private static void HueSaturation(ShotAdjustment a, ref double r, ref double g, ref double b)
    {
        double hue = Math.Clamp(a.Hue, -180, 180), sat = Math.Clamp(a.Saturation, -100, 100) / 100.0, light = Math.Clamp(a.Lightness, -100, 100) / 100.0;
        // The HSL round trip is skipped when only lightness changes. Lightness +0.5 takes 0.2 to
        // 0.6, and -0.5 takes 0.2 to 0.1.
        if (hue != 0 || sat != 0)
        {
            ToHsl(r, g, b, out double h, out double s, out double l);
            // Adding 1 before the modulo keeps the hue in [0,1) for any shift from -180 to 180.
            h = (h + hue / 360.0 + 1) % 1;
            // Positive saturation pushes toward 1 (s=0.4 at +50 gives 0.7) but leaves grey (s=0)
            // grey. -100 removes all saturation.
            s = sat >= 0 ? s + (1 - s) * sat * (s > 0 ? 1 : 0) : s * (1 + sat);
            FromHsl(h, Math.Clamp(s, 0, 1), l, out r, out g, out b);
        }
        if (light > 0) { r += (1 - r) * light; g += (1 - g) * light; b += (1 - b) * light; }
        else if (light < 0) { r *= 1 + light; g *= 1 + light; b *= 1 + light; }
    }

    /// <summary>
    /// 색상 균형 — 밝기 구간(그림자·중간음·밝은 곳)마다 시안↔빨강·마젠타↔초록·노랑↔파랑을 가중해 더한다.
    /// 광도 유지면 원래 밝기로 되돌린다.
    /// </summary>
    private static void ColorBalance(ShotAdjustment a, ref double r, ref double g, ref double b)
    {
        ToHsl(r, g, b, out _, out _, out double l0);
        // The shadow, midtone and highlight weights each peak at 0.7. At lightness 0.5, wm=0.7 and
        // ws=wh=0.
        double ws = Math.Clamp((l0 - 0.333) / -0.25 + 0.5, 0, 1) * 0.7;
        double wm = Math.Clamp((l0 - 0.333) / 0.25 + 0.5, 0, 1) * Math.Clamp((l0 + 0.333 - 1) / -0.25 + 0.5, 0, 1) * 0.7;
        double wh = Math.Clamp((l0 + 0.333 - 1) / 0.25 + 0.5, 0, 1) * 0.7;
        // Balance[0], [1] and [2] are weighted by the shadow, midtone and highlight weights
        // respectively.
        var c0 = a.Balance[0]; var c1 = a.Balance[1]; var c2 = a.Balance[2];
        // A slider value of 100 at full weight shifts the channel by 0.7.
        r = Math.Clamp(r + (c0.CyanRed * ws + c1.CyanRed * wm + c2.CyanRed * wh) / 100.0, 0, 1);
        g = Math.Clamp(g + (c0.MagentaGreen * ws + c1.MagentaGreen * wm + c2.MagentaGreen * wh) / 100.0, 0, 1);
        b = Math.Clamp(b + (c0.YellowBlue * ws + c1.YellowBlue * wm + c2.YellowBlue * wh) / 100.0, 0, 1);
        // Keeps the new hue and saturation but restores the lightness measured before the shift.
        if (a.PreserveLuminosity)
        {
            ToHsl(r, g, b, out double h2, out double s2, out _);
            FromHsl(h2, s2, l0, out r, out g, out b);
        }
    }

    private static void ToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2;
        // Grey gets hue 0 and saturation 0, which FromHsl turns straight back into grey.
        if (max == min) { h = 0; s = 0; return; }
        double d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // Adding 6 to the red sector keeps the hue non-negative, so dividing by 6 gives a value in
        // [0,1).
        h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        h /= 6;
    }

    private static void FromHsl(double h, double s, double l, out double r, out double g, out double b)
    {
        if (s == 0) { r = g = b = l; return; }
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        double p = 2 * l - q;
        r = Hue(p, q, h + 1.0 / 3);
        g = Hue(p, q, h);
        b = Hue(p, q, h - 1.0 / 3);
    }

    private static double Hue(double p, double q, double t)
    {
        if (t < 0) t++;
        if (t > 1) t--;
        // The offsets of ±1/3 in FromHsl leave t at most one unit outside [0,1], so a single wrap
        // suffices.
        return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
    }

    /// <summary>
    /// 히스토그램. 네 줄이다 — [0] 루마(299·587·114 가중), [1] R, [2] G, [3] B.
    /// 알파가 0인 화소와 마스크가 128 아래인 화소는 뺀다.
    /// </summary>
    public static int[][] Histogram(byte[] source, int width, int height, byte[]? mask = null)
    {
        var result = new int[4][];
        for (int c = 0; c < result.Length; c++) result[c] = new int[256];
        var gate = new object();
        // Each worker counts into its own 4×256 array, laid out as channel·256 + value. The arrays
        // are merged once per worker under the lock.
        Parallel.For(0, height, () => new int[4 * 256],
            (y, _, local) =>
            {
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    if (mask != null && mask[row + x] < 128) continue;
                    int i = (row + x) * 4;
                    if (source[i + 3] == 0) continue;
                    int b = source[i], g = source[i + 1], r = source[i + 2];
                    // The rounded weighted sum stays within 0–255: white gives (255000 + 500) /
                    // 1000 = 255.
                    local[(299 * r + 587 * g + 114 * b + 500) / 1000]++;
                    local[1 * 256 + r]++;
                    local[2 * 256 + g]++;
                    local[3 * 256 + b]++;
                }
                return local;
            },
            local =>
            {
                lock (gate)
                    for (int c = 0; c < result.Length; c++)
                        for (int i = 0; i < 256; i++) result[c][i] += local[c * 256 + i];
            });
        return result;
    }

    /// <summary>
    /// 자동 레벨 범위 — 양 끝에서 clip 비율만큼의 화소를 버린 [Lo, Hi]. 범위가 너무 좁거나
    /// 화소가 없으면 전체 범위다.
    /// </summary>
    public static (int Lo, int Hi) AutoRange(int[] histogram, double clip = 0.001)
    {
        long total = histogram.Sum(v => (long)v);
        if (total == 0) return (0, 255);
        // The histogram must have at least 256 bins. With 10000 pixels and the default clip, skip
        // is 10, so lo is the first bin where the running count passes 10.
        long skip = (long)(total * clip);
        long acc = 0;
        int lo = 0, hi = 255;
        for (int i = 0; i < 256; i++)
        {
            acc += histogram[i];
            if (acc > skip) { lo = i; break; }
        }
        acc = 0;
        for (int i = 255; i >= 0; i--)
        {
            acc += histogram[i];
            if (acc > skip) { hi = i; break; }
        }
        // A span under 2 falls back to full range; 2 is the same minimum gap that LevelsTable
        // enforces.
        return hi - lo < 2 ? (0, 255) : (lo, hi);
    }
}
