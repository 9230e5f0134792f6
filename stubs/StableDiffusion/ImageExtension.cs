// Stand-in for HPPH.SkiaSharp (PNG encoding of HPPH images), which is not served: writes an 8-bit
// RGB PNG directly, the pixels deflated with zlib and each chunk closed by its CRC-32.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace HPPH.SkiaSharp;

public static class ImageExtension
{
    public static byte[] ToPng(this Image image)
    {
        var stride = image.Width * 3;
        var raw = new byte[(stride + 1) * image.Height];
        // Each row is prefixed with filter type 0 (none).
        for (var y = 0; y < image.Height; y++)
            image.Rgb.AsSpan(y * stride, stride).CopyTo(raw.AsSpan(y * (stride + 1) + 1));

        using var deflated = new MemoryStream();
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal))
            zlib.Write(raw);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type: RGB

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", deflated.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        var chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), Crc32(chunk.AsSpan(4, data.Length + 4)));
        stream.Write(chunk);
    }

    /// <summary>CRC-32 (polynomial 0xEDB88320) over the chunk type and data.</summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }
}
