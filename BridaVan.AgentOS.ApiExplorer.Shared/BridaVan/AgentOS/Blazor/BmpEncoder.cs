/*
 * Builds a complete in-memory 32-bit BMP file from BGRA pixels. BinaryWriter writes a 14-byte file
 * header and a 108-byte V4 info header, little-endian, into a buffer sized exactly for the headers
 * plus the pixels. The pixel bytes are then copied after the headers unchanged. Example: a 2×2
 * image has 16 pixel bytes, so the file is 138 bytes long.
 */
namespace BridaVan.AgentOS.Blazor;

using System.IO;

public static class BmpEncoder
{
    private const int FileHeaderSize = 14;
    private const int InfoHeaderSize = 108;
    /// <summary>
    /// The pixels start at byte 122, straight after both headers.
    /// </summary>
    private const int PixelDataOffset = FileHeaderSize + InfoHeaderSize;

    /// <summary>
    /// Encode raw BGRA pixel data (four bytes per pixel, top-down) as a 32-bit
    /// uncompressed BMP. The pixel data is written unchanged, including alpha.
    /// </summary>
    public static byte[] EncodeBgra(int width, int height, byte[] bgraData)
    {
        // No row padding is needed because a 32-bit row is always a multiple of four bytes. The
        // buffer is fixed at width*height*4, so a longer bgraData makes the non-expandable
        // MemoryStream throw, and a shorter one leaves zero bytes at the end.
        int pixelDataSize = width * height * 4;
        int fileSize = PixelDataOffset + pixelDataSize;
        byte[] bmp = new byte[fileSize];

        using MemoryStream ms = new(bmp);
        using BinaryWriter writer = new(ms);

        // BITMAPFILEHEADER
        writer.Write((byte)'B');
        writer.Write((byte)'M');
        writer.Write(fileSize);
        writer.Write((short)0);
        writer.Write((short)0);
        writer.Write(PixelDataOffset);

        // BITMAPV4HEADER
        writer.Write(InfoHeaderSize);
        writer.Write(width);
        // A negative height marks the rows as top-down, which matches the order of the input.
        writer.Write(-height);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(3); // BI_BITFIELDS
        writer.Write(pixelDataSize);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        // These are the red, green, blue and alpha masks. A B,G,R,A byte sequence read as a
        // little-endian 32-bit word puts red at bits 16–23 and alpha at the top.
        writer.Write(0x00FF0000u);
        writer.Write(0x0000FF00u);
        writer.Write(0x000000FFu);
        writer.Write(0xFF000000u);
        // The remaining zeros are the colour-space type, the nine endpoint values and the three
        // gamma values.
        writer.Write(0);
        for (int i = 0; i < 9; i++)
        {
            writer.Write(0);
        }
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);

        writer.Write(bgraData);

        return bmp;
    }
}
