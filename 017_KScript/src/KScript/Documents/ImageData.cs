/*
 * Reads PNG and JPEG images, taking the format, pixel size and colour component count from the
 * file's own bytes, and for PNGs decodes the pixels into the form PDF output embeds. Load checks
 * that the file exists and hands its bytes to FromBytes, which detects the format from the
 * signature and reads the size from the PNG header or from the first JPEG frame marker. DecodePng
 * works later on the stored Bytes: it gathers the IDAT chunks, inflates them, undoes the row
 * filters with Unfilter and Paeth, expands samples to 8 bits with Sample, splits off any alpha
 * plane, and re-deflates the results with Compress. DecodePng relies on FromBytes having already
 * matched the signature and set Width and Height.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace KScript.Documents;

/// <summary>An image read from disk: the bytes exactly as the file has them, with the size and
/// colour components read out of them.</summary>
public sealed class ImageData
{
    public string Path { get; private set; }
    public string Format { get; private set; }   // png | jpeg
    public int Width { get; private set; }
    public int Height { get; private set; }
    public byte[] Bytes { get; private set; }

    /// <summary>
    /// Anything that isn't png maps to image/jpeg, which covers the two formats FromBytes can set.
    /// </summary>
    public string MimeType => Format == "png" ? "image/png" : "image/jpeg";

    /// <summary>
    /// Colour channels without alpha: for PNG, 1 for greyscale colour types 0 and 4 and 3 for every
    /// other type, palette included; for JPEG, the count stored in the frame header.
    /// </summary>
    public int Components { get; private set; }

    public static ImageData Load(string path)
    {
        if (!File.Exists(path))
            throw new Runtime.KScriptException($"There is no image at {path}.", "IO", null);
        return FromBytes(File.ReadAllBytes(path), path);
    }

    /// <summary>Read the size and colour shape out of PNG and JPEG bytes, rather than trusting the
    /// file's extension: the bytes say what the picture is.</summary>
    public static ImageData FromBytes(byte[] bytes, string path)
    {
        var image = new ImageData { Path = path, Bytes = bytes };
        // 29 bytes covers the 8-byte signature plus the IHDR chunk's length, type, width, height,
        // bit depth, colour type, compression, filter and interlace fields, the last at offset 28;
        // only the first four signature bytes are compared.
        if (bytes.Length >= 29 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G')
        {
            image.Format = "png";
            image.Width = BigEndian(bytes, 16);
            image.Height = BigEndian(bytes, 20);
            if (image.Width <= 0 || image.Height <= 0)
                throw new Runtime.KScriptException(
                    $"{System.IO.Path.GetFileName(path)} is a PNG without a proper size, so it may be damaged.", "Format", null);
            image.Components = bytes[25] switch { 0 or 4 => 1, _ => 3 };
        }
        else if (bytes.Length > 4 && bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            image.Format = "jpeg";
            ReadJpegSize(bytes, image);
        }
        else
            throw new Runtime.KScriptException(
                $"{System.IO.Path.GetFileName(path)} isn't a PNG or JPEG image. Documents can hold PNG and JPEG images.", "Format", null);
        return image;
    }

    /// <summary>
    /// Reads four bytes as a big-endian signed int, so a value with the top bit set comes out
    /// negative, which the size check in FromBytes rejects.
    /// </summary>
    static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    /// <summary>
    /// Walks JPEG segments from just after the start-of-image marker: bytes other than 0xFF are
    /// stepped over one at a time, and each marker's two-byte length, which counts itself but not
    /// the marker, skips its segment. The first start-of-frame marker (0xC0 to 0xCF without C4, C8
    /// and CC) holds precision, then height, width and component count.
    /// </summary>
    static void ReadJpegSize(byte[] b, ImageData image)
    {
        int i = 2;
        // i + 9 must be inside the array because the frame branch reads up to b[i + 9]; running
        // out of bytes falls through to the error.
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF)
            {
                i++;
                continue;
            }
            byte marker = b[i + 1];
            int length = (b[i + 2] << 8) | b[i + 3];
            bool frame = marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC;
            if (frame)
            {
                image.Height = (b[i + 5] << 8) | b[i + 6];
                image.Width = (b[i + 7] << 8) | b[i + 8];
                image.Components = b[i + 9];
                return;
            }
            i += 2 + length;
        }
        throw new Runtime.KScriptException($"{System.IO.Path.GetFileName(image.Path)} is a JPEG without a size, so it may be damaged.", "Format", null);
    }

    /// <summary>A PNG as flate-compressed raw pixels for PDF: filters are undone and an alpha
    /// channel, where there is one, is split off into a plane of its own. Interlaced PNGs and PNGs
    /// deeper than 8 bits error.</summary>
    internal (byte[] Pixels, byte[]? Alpha, int Components) DecodePng()
    {
        // Offsets 24, 25 and 28 are the IHDR bit depth, colour type and interlace method, in the
        // header FromBytes already matched.
        byte[] b = Bytes;
        int bitDepth = b[24], colourType = b[25];
        if (b[28] != 0) throw new Runtime.KScriptException(
            $"{System.IO.Path.GetFileName(Path)} is an interlaced PNG, which PDF output can't use. Save it again without interlacing.", "Format", null);
        // Passes 8-bit images of any colour type, and depths below 8 only for palette (3) or
        // greyscale (0) images; everything else throws.
        if (bitDepth == 0 || (bitDepth != 8 && !(colourType == 3 && bitDepth <= 8) && !(colourType == 0 && bitDepth <= 8)))
            throw new Runtime.KScriptException(
                $"{System.IO.Path.GetFileName(Path)} has {bitDepth}-bit colour; PDF output uses 8-bit PNGs. Save it again as 8-bit.", "Format", null);

        // Pull the chunks out, then inflate them together: they are one zlib stream split up.
        var joined = new MemoryStream();
        byte[]? palette = null, transparency = null;
        // Chunks start after the 8-byte signature; each is a 4-byte length, a 4-byte type, the
        // data and a 4-byte CRC, hence the step of 12 + n. The CRC is not checked.
        int p = 8;
        while (p + 8 <= b.Length)
        {
            int n = BigEndian(b, p);
            // A negative length or one longer than what remains after the 8-byte chunk head would
            // read past the array, so both throw.
            if (n < 0 || n > b.Length - p - 8)
                throw new Runtime.KScriptException(
                    $"{System.IO.Path.GetFileName(Path)} is a PNG whose chunks run past the end of the file, so it may be damaged.", "Format", null);
            string type = Encoding.ASCII.GetString(b, p + 4, 4);
            if (type == "IDAT") joined.Write(b, p + 8, n);
            else if (type == "PLTE") palette = b.Skip(p + 8).Take(n).ToArray();
            else if (type == "tRNS") transparency = b.Skip(p + 8).Take(n).ToArray();
            else if (type == "IEND") break;
            p += 12 + n;
        }
        // Samples per pixel as stored: grey 1, RGB 3, palette index 1, grey with alpha 2, and 4
        // for RGBA, the remaining type.
        int channels = colourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        // Bytes per whole pixel for the filters, at least 1: a 1-bit palette gives (1 + 7) / 8 =
        // 1, and 8-bit RGBA gives 4.
        int bpp = System.Math.Max(1, (channels * bitDepth + 7) / 8);
        int outChannels = colourType is 0 or 4 ? 1 : 3;
        // Each filtered row is one filter byte plus the packed samples: 10 pixels of 8-bit RGB
        // give rowBytes 30 and 31 bytes per row, and 10 pixels at 1 bit give 2. Working in long
        // keeps huge sizes from overflowing before the limit check.
        long rowBytes = ((long)Width * channels * bitDepth + 7) / 8;
        long expected = (rowBytes + 1) * Height;
        if (expected > System.Array.MaxLength || (long)Width * Height * outChannels > System.Array.MaxLength)
            throw new Runtime.KScriptException(
                $"{System.IO.Path.GetFileName(Path)} is {Width} by {Height} pixels, which is too large to decode.", "Format", null);
        int stride = (int)rowBytes;

        joined.Position = 0;
        byte[] all;
        using (var inflate = new System.IO.Compression.ZLibStream(joined, System.IO.Compression.CompressionMode.Decompress))
        using (var buffer = new MemoryStream())
        {
            var chunk = new byte[81920];
            int read;
            // Reading stops once expected bytes are in hand, and each read asks for no more than
            // is still missing, so surplus compressed data never grows the buffer past the size
            // the header implies.
            while (buffer.Length < expected
                && (read = inflate.Read(chunk, 0, (int)System.Math.Min(chunk.Length, expected - buffer.Length))) > 0)
                buffer.Write(chunk, 0, read);
            all = buffer.ToArray();
        }
        // A stream that ends early would leave rows that Unfilter and the pixel loop index beyond.
        if (all.Length < expected)
            throw new Runtime.KScriptException(
                $"{System.IO.Path.GetFileName(Path)} is a PNG with fewer pixels than its size says, so it may be damaged.", "Format", null);
        byte[] rows = Unfilter(all, stride, bpp);

        // The picture as PDF wants it: 8-bit components per channel, and alpha on its own.
        bool splitAlpha = colourType == 6 || (colourType == 4 && true) || (colourType == 3 && transparency is not null);
        // Output is 8 bits per channel: 1 channel for greyscale types 0 and 4, 3 for the rest,
        // with palette entries expanded to RGB.
        var pixels = new byte[Width * Height * outChannels];
        var alpha = splitAlpha ? new byte[Width * Height] : null;
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int i = y * Width + x, row = y * stride;
            switch (colourType)
            {
                case 0:
                {
                    int grey = Sample(rows, row, x, bitDepth);
                    // Scales low-depth grey to 0..255: at 4 bits, 15 becomes 255 and 7 becomes 7 *
                    // 255 / 15 = 119.
                    pixels[i] = (byte)(grey * 255 / ((1 << bitDepth) - 1));
                    break;
                }
                case 2:
                    System.Buffer.BlockCopy(rows, row + x * 3, pixels, i * 3, 3);
                    break;
                case 3:
                {
                    int index = Sample(rows, row, x, bitDepth);
                    // An index with no palette entry leaves the pixel at zero, black, instead of
                    // throwing.
                    if (palette is not null && index * 3 + 2 < palette.Length)
                        System.Buffer.BlockCopy(palette, index * 3, pixels, i * 3, 3);
                    // tRNS holds alpha for the first palette entries only; indexes past its end
                    // are opaque.
                    if (alpha is not null) alpha[i] = index < transparency!.Length ? transparency[index] : (byte)255;
                    break;
                }
                case 4:
                    pixels[i] = rows[row + x * 2];
                    alpha![i] = rows[row + x * 2 + 1];
                    break;
                default:
                    System.Buffer.BlockCopy(rows, row + x * 4, pixels, i * 3, 3);
                    alpha![i] = rows[row + x * 4 + 3];
                    break;
            }
        }
        return (Compress(pixels), alpha is null ? null : Compress(alpha), outChannels);
    }

    /// <summary>PNG packs sub-byte-depth samples MSB first within each byte, which is the order
    /// palettes and greyscale bit depths are read in.</summary>
    static int Sample(byte[] pixels, int row, int x, int bitDepth)
    {
        if (bitDepth == 8) return pixels[row + x];
        // At 2 bits, x = 5 starts at bit 10: byte 1 of the row, shifted right by 8 - 2 - 2 = 4 and
        // masked with 3.
        long bit = (long)x * bitDepth;
        byte value = pixels[row + (int)(bit / 8)];
        int shift = 8 - bitDepth - (int)(bit % 8);
        return (value >> shift) & ((1 << bitDepth) - 1);
    }

    /// <summary>
    /// The first byte of each row names its filter, and predictions read bytes already restored in
    /// this row (left, bpp back) and in the previous row (above, upleft), so rows must be done top
    /// to bottom. Missing neighbours at the edges count as 0, unknown filter numbers add nothing,
    /// and the byte cast wraps sums modulo 256.
    /// </summary>
    static byte[] Unfilter(byte[] raw, int stride, int bpp)
    {
        // The row count comes from the data length, which DecodePng has capped at expected.
        int rows = raw.Length / (stride + 1);
        var pixels = new byte[rows * stride];
        for (int r = 0; r < rows; r++)
        {
            int filter = raw[r * (stride + 1)];
            int source = r * (stride + 1) + 1, destination = r * stride;
            for (int x = 0; x < stride; x++)
            {
                int left = x >= bpp ? pixels[destination + x - bpp] : 0;
                int above = r > 0 ? pixels[destination - stride + x] : 0;
                int upleft = x >= bpp && r > 0 ? pixels[destination - stride + x - bpp] : 0;
                int value = raw[source + x];
                value += filter switch
                {
                    1 => left,
                    2 => above,
                    3 => (left + above) / 2,
                    4 => Paeth(left, above, upleft),
                    _ => 0,
                };
                pixels[destination + x] = (byte)value;
            }
        }
        return pixels;
    }

    /// <summary>
    /// The Paeth predictor: picks whichever of left, above and upper-left is closest to left +
    /// above - upleft, with ties going to left, then above.
    /// </summary>
    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        return pb <= pc ? b : c;
    }

    /// <summary>
    /// leaveOpen keeps output usable after the zlib stream is disposed, which writes its final
    /// block; ToArray must come after that inner using ends.
    /// </summary>
    internal static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        using (var deflate = new System.IO.Compression.ZLibStream(output, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data, 0, data.Length);
        return output.ToArray();
    }
}
