using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using QRCoder;

namespace VerifactuDll.Infrastructure.Services;

/// <summary>Resultado de la generación PNG del QR AEAT. Png nulo si falla.</summary>
public sealed record VerifactuQrImageResult(byte[]? Png, int SizePx, string? Error);

/// <summary>
/// PNG blanco/negro del QR AEAT. Array 1-bit .NET-puro desde
/// <see cref="QRCoder.QRCodeGenerator"/> (sin System.Drawing — no existe
/// en Linux). Cada módulo ocupa un número entero de px y la matriz se centra con
/// margen blanco; si el lado es menor que la matriz, escalado nearest-neighbour
/// sin margen.
/// Función PURA sobre el payload a codificar — sin DB, dinero ni I/O externo.
/// </summary>
public sealed class VerifactuQrImageGenerator
{
    /// <summary>Lado mínimo en px del PNG QR.</summary>
    public const int MinSizePx = 64;
    /// <summary>Lado máximo en px del PNG QR.</summary>
    public const int MaxSizePx = 2048;

    public VerifactuQrImageResult GeneratePng(string? payload, int size)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return new VerifactuQrImageResult(null, 0, "empty_payload");
        if (size < MinSizePx || size > MaxSizePx)
            return new VerifactuQrImageResult(null, 0, "invalid_size");

        List<System.Collections.BitArray> matrix;
        try
        {
            using var gen = new QRCoder.QRCodeGenerator();
            // ECC level M; changing it alters the module count and therefore the scaling below.
            using var data = gen.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
            matrix = data.ModuleMatrix;
        }
        catch (Exception ex)
        {
            // Only the exception type name is returned, not its message, keeping the payload out
            // of the error.
            return new VerifactuQrImageResult(null, 0, "qr_failed: " + ex.GetType().Name);
        }

        var n = matrix.Count;
        // Integer division, e.g. size 200 with 33 modules gives 6 px per module and 2 px of
        // leftover.
        var ppm = size / n;   // px por módulo (≥1 si size>=n)
        // Leftover pixels are split as margin, e.g. (200 - 198) / 2 = 1 px on the top and left
        // sides and 1 px on the bottom and right.
        var offset = ppm >= 1 ? (size - ppm * n) / 2 : 0;

        var png = Png1Bit(size, (px, py) =>
        {
            int mx, my;
            if (ppm >= 1)
            {
                var x = px - offset;
                var y = py - offset;
                if (x < 0 || y < 0 || x >= ppm * n || y >= ppm * n) return false; // margen blanco centrado
                mx = x / ppm;
                my = y / ppm;
            }
            else
            {
                // Used only when size is smaller than the matrix; index stays below n because px <
                // size.
                mx = px * n / size;
                my = py * n / size;
            }
            return matrix[my][mx]; // true = módulo oscuro
        });

        return new VerifactuQrImageResult(png, size, null);
    }

    /// <summary>PNG 1-bit (color type 0, grayscale): 1 = blanco, 0 = negro.</summary>
    private static byte[] Png1Bit(int size, Func<int, int, bool> dark)
    {
        // Rows are packed 8 pixels per byte, rounded up, e.g. 65 px needs 9 bytes.
        var rowBytes = (size + 7) / 8;
        // The extra byte per row holds the PNG filter type that precedes every scanline.
        var raw = new byte[(rowBytes + 1) * size];
        for (var y = 0; y < size; y++)
        {
            var o = y * (rowBytes + 1);
            raw[o] = 0; // filtro None
            for (var x = 0; x < size; x++)
                if (!dark(x, y)) raw[o + 1 + x / 8] |= (byte)(0x80 >> (x % 8));
        }

        byte[] compressed;
        using (var ms = new MemoryStream())
        {
            using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
                z.Write(raw, 0, raw.Length);
            // The buffer is read only after the zlib stream is disposed, so the final block and
            // checksum are flushed into it.
            compressed = ms.ToArray(); // tras Dispose: footer ADLER32 incluido
        }

        using var png = new MemoryStream();
        // Fixed 8-byte PNG file signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(0), size);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), size);
        ihdr[8] = 1;  // bit depth
        ihdr[9] = 0;  // color type: grayscale
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", compressed);
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        // The chunk CRC covers type and data but not the length field, with standard initial value
        // and final inversion.
        var crc = Crc32.Update(Crc32.Update(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
        Span<byte> crcBuf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBuf, crc);
        s.Write(crcBuf);
    }

    /// <summary>CRC-32 (IEEE) por tabla, para los chunks PNG.</summary>
    private static class Crc32
    {
        private static readonly uint[] Table = Make();

        private static uint[] Make()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                    c = ((c & 1) != 0) ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        public static uint Update(uint crc, byte[] data)
        {
            foreach (var b in data)
                crc = Table[(byte)crc ^ b] ^ (crc >> 8);
            return crc;
        }
    }
}
