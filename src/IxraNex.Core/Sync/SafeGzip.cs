/*
 * Decompresses gzip data under two caps: compressed input over 5 MiB is rejected before reading,
 * and output is copied in 32 KiB chunks, throwing SizeLimitException once the total would pass
 * maxBytes.
 */
using System.IO.Compression;

namespace IxraNex.Core.Sync;

public static class SafeGzip
{
    public const int MaxCompressedBytes = 5 * 1024 * 1024;
    public const int MaxDecompressedBytes = 20 * 1024 * 1024;

    /// Extracts a gzipped stream reading the buffer forward and refusing to ever
    /// grow RAM past the given limit.
    public static byte[] Decompress(byte[] compressed, int maxBytes = MaxDecompressedBytes)
    {
        if (compressed.Length > MaxCompressedBytes)
            throw new SizeLimitException("Documento compactado acima do limite permitido");

        using var input = new MemoryStream(compressed);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        Span<byte> chunk = stackalloc byte[1 << 15];
        int read;
        while ((read = gzip.Read(chunk)) > 0)
        {
            // Checked before writing, so the output never exceeds maxBytes; for example, 10 bytes
            // under the limit plus one more full chunk throws.
            if (output.Length + read > maxBytes)
                throw new SizeLimitException("Documento descompactado acima do limite permitido");
            output.Write(chunk[..read]);
        }
        return output.ToArray();
    }

    public static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the inner block disposes gzip, which flushes the
        // gzip trailer before ToArray runs.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(data);
        return output.ToArray();
    }
}
