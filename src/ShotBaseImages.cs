using System.Runtime.CompilerServices;

namespace EVRARO.Shot;

public static class ShotBaseImages
{
    /// <summary>
    /// 풀어 둔 그림을 PNG 바이트에 묶어 기억한다. 바이트가 사라지면 그림도 함께 놓아준다.
    /// </summary>
    public static void Remember(byte[] png, System.Windows.Media.Imaging.BitmapSource image)
    {
        // The image is frozen before caching, which lets WPF threads other than the creating one
        // share it.
        if (!image.IsFrozen && image.CanFreeze) image.Freeze();
        Decoded.AddOrUpdate(png, image);
    }

    public static System.Windows.Media.Imaging.BitmapSource Get(byte[] png)
        => Decoded.GetValue(png, bytes => ShotPainter.DecodePng(bytes));

    /// <summary>
    /// The table is keyed by array identity, not by content. An entry lives only as long as its png
    /// array.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], System.Windows.Media.Imaging.BitmapSource> Decoded = new();
}
