using System.Buffers.Binary;

namespace DorbeVia.Core.Data.File.Dyn;

/// <summary>An 8-bit bitmap (.DBA): its width and height as two little-endian shorts, then one byte a pixel, the top
/// row first.</summary>
public sealed class DynamixBitmap
{
    public const int HeaderSize = 4;

    public DynamixBitmap(int cols, int rows, byte[] imageData)
    {
        Cols = cols;
        Rows = rows;
        ImageData = imageData;
    }

    public int Cols { get; }
    public int Rows { get; }
    public byte[] ImageData { get; }

    /// <summary>Throws <see cref="InvalidDataException"/> when the bytes are too few for the size they give.</summary>
    public static DynamixBitmap Read(byte[] bytes)
    {
        if (bytes.Length < HeaderSize)
            throw new InvalidDataException($"A bitmap of {bytes.Length} bytes is shorter than its header.");
        int cols = BinaryPrimitives.ReadUInt16LittleEndian(bytes), rows = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2));
        if (bytes.Length - HeaderSize < cols * rows)
            throw new InvalidDataException($"A {cols}x{rows} bitmap holds only {bytes.Length - HeaderSize} pixels.");
        return new DynamixBitmap(cols, rows, bytes[HeaderSize..(HeaderSize + cols * rows)]);
    }

    public byte[] Write()
    {
        var bytes = new byte[HeaderSize + Cols * Rows];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)Cols);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2), (ushort)Rows);
        ImageData.AsSpan(0, Cols * Rows).CopyTo(bytes.AsSpan(HeaderSize));
        return bytes;
    }
}
