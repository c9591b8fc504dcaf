using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace EVRARO.Shot;

/// <summary>
/// PNG 를 청크 단위로 읽고 쓴다 · 픽셀은 풀지 않는다.
/// </summary>
public static class PngChunks
{
    /// <summary>One chunk as it lies in the file: length, type, data and CRC.</summary>
    public readonly record struct Chunk(ReadOnlyMemory<byte> Whole)
    {
        public string Type => Encoding.ASCII.GetString(Whole.Span[4..8]);
        public ReadOnlyMemory<byte> Data => Whole[8..^4];

        /// <summary>The stored CRC matches the type and data.</summary>
        public bool Intact => BinaryPrimitives.ReadUInt32BigEndian(Whole.Span[^4..]) == Crc(Whole.Span[4..^4]);
    }

    public static bool IsPng(byte[] bytes) => ShotFiles.Sniff(bytes) == ShotFiles.Png;

    /// <summary>IHDR 의 폭과 높이 · IHDR 로 시작하지 않으면 (0, 0).</summary>
    public static (int Width, int Height) Size(byte[] png) =>
        png.Length >= 24 && IsPng(png) && png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
            ? ((int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)), (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)))
            : (0, 0);

    /// <summary>
    /// The chunks after the signature, up to IEND. A chunk running past the end stops the walk,
    /// so a cut-off file gives the chunks before the cut. CRCs are not checked here (<see cref="Chunk.Intact"/>).
    /// </summary>
    public static List<Chunk> Read(byte[] png)
    {
        List<Chunk> chunks = [];
        if (!IsPng(png)) return chunks;
        for (var at = 8; at + 12 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at));
            if (length > png.Length - at - 12) break;
            var chunk = new Chunk(png.AsMemory(at, (int)length + 12));
            chunks.Add(chunk);
            at += (int)length + 12;
            if (chunk.Type == "IEND") break;
        }
        return chunks;
    }

    /// <summary>Writes one chunk with its length and CRC.</summary>
    public static void Write(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, head[4..]);
        output.Write(head);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(head, ~Update(Update(uint.MaxValue, head[4..]), data));
        output.Write(head[..4]);
    }

    /// <summary>CRC-32 (ISO-HDLC), as PNG takes it over a chunk's type and data.</summary>
    public static uint Crc(ReadOnlySpan<byte> bytes) => ~Update(uint.MaxValue, bytes);

    private static readonly uint[] Table = [.. Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    })];

    private static uint Update(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
