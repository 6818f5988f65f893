using System.Buffers.Binary;
using System.Text;

namespace DorbeVia.Core.Io.Transform;

/// <summary>The base of every game-file transformer: Parse reads the bytes into T and Write gives
/// them back. The Index* readers read little-endian values on from the current position.</summary>
public abstract class ByteTransformer<T> {

    private byte[] bytes = [];
    private int position;

    public abstract T Parse(byte[] inputArray);

    public abstract byte[] Write(T source);

    protected void SetBytes(byte[] inputArray) {
        bytes = inputArray ?? [];
        position = 0;
    }

    protected byte IndexByte() => bytes[position++];

    protected short IndexShortLE() {
        var value = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(position, 2));
        position += 2;
        return value;
    }

    protected short[] IndexShortLEArray(int count) {
        var values = new short[count];
        for (var i = 0; i < count; i++) {
            values[i] = IndexShortLE();
        }
        return values;
    }

    protected int IndexIntLE() {
        var value = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(position, 4));
        position += 4;
        return value;
    }

    /// <summary>Reads <paramref name="length"/> bytes as Latin-1 text, one char a byte.</summary>
    protected string IndexString(short length) {
        var value = Encoding.Latin1.GetString(bytes, position, length);
        position += length;
        return value;
    }

    protected static byte[] WriteShortLE(short value) {
        var result = new byte[2];
        BinaryPrimitives.WriteInt16LittleEndian(result, value);
        return result;
    }

    protected static byte[] WriteIntLE(int value) {
        var result = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(result, value);
        return result;
    }
}
