using System.Security.Cryptography;

namespace EVRARO.Shot;

/// <summary>문서에 묶인 그림 하나. <see cref="MimeType"/> 은 <see cref="ShotFiles.Sniff"/>가 돌려줄 것.</summary>
public sealed record ShotImageFile(string Id, string MimeType, int Width, int Height, byte[] Bytes)
{
    /// <summary><see cref="ShotFiles.IdOf"/>로 ID 를 매겨 만든다.</summary>
    public static ShotImageFile Create(byte[] bytes, string mimeType, int width, int height)
        => new(ShotFiles.IdOf(bytes), mimeType, width, height, bytes);
}

/// <summary>그림 파일의 ID·크기·종류 판정.</summary>
public static class ShotFiles
{
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";

    /// <summary>한 그림의 상한 (바이트).</summary>
    public const long MaxFileBytes = 64 << 20;

    /// <summary>그림 전부의 상한.</summary>
    public const long MaxTotalBytes = 1 << 30;

    private static ReadOnlySpan<byte> PngSignature => new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>SHA-256 앞 16자.</summary>
    public static string IdOf(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();

    /// <summary>파일 시그니처로 종류를 판정한다. PNG·JPEG 이외는 <c>null</c>.</summary>
    public static string? Sniff(ReadOnlySpan<byte> bytes)
    {
        // Needs all eight signature bytes; shorter input cannot be PNG.
        if (bytes.Length >= 8 && bytes[..8].SequenceEqual(PngSignature)) return Png;
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return Jpeg;
        return null;
    }

    /// <summary>
    /// Sums as long so many large files cannot overflow int before the comparison with
    /// MaxTotalBytes.
    /// </summary>
    public static long TotalBytes(IEnumerable<ShotImageFile> files) => files.Sum(f => (long)f.Bytes.Length);

    /// <summary>그림을 쓸 수 없는 까닭. 쓸 수 있으면 <c>null</c>.</summary>
    public static string? Problem(ShotImageFile file)
    {
        // Checked first so an empty array never reaches Sniff.
        if (file.Bytes.Length == 0) return "빈 그림";
        // 64 << 20 is 67,108,864 bytes; shifting back by 20 prints 64.
        if (file.Bytes.Length > MaxFileBytes) return $"그림 하나가 {MaxFileBytes >> 20}MB 를 넘는다";
        if (file.Width <= 0 || file.Height <= 0) return "그림 크기가 0";
        // Caps each side at 32768 and the pixel count at 268,435,456 (16384 × 16384); the long
        // cast keeps 32768 × 32768 from overflowing int.
        if (file.Width > 32768 || file.Height > 32768 || (long)file.Width * file.Height > 268_435_456) return "그림이 너무 크다";
        // The declared type must match the signature, so a PNG labelled image/jpeg fails, and
        // anything that is neither PNG nor JPEG sniffs to null and never matches.
        if (Sniff(file.Bytes) != file.MimeType) return "PNG · JPEG 이 아니다";
        return null;
    }
}
