using DorbeVia.Core.Data.File.Dat.Sim;

namespace DorbeVia.Core.Io.Transform.Common;

/// <summary>Reads and writes a zone's header (ZONEn.DAT): the cell size shift and the height scale, two little-endian
/// shorts.</summary>
public sealed class ZoneDatTransformer : ByteTransformer<ZoneDat?>
{
    public const int Size = 4;

    /// <summary>Null for no bytes or too few.</summary>
    public override ZoneDat? Parse(byte[]? inputArray)
    {
        if (inputArray is null || inputArray.Length < Size) return null;
        SetBytes(inputArray);
        return new ZoneDat { CellSizeShift = IndexShortLE(), HeightScale = IndexShortLE() };
    }

    public override byte[] Write(ZoneDat? source) =>
        [.. WriteShortLE((short)source!.CellSizeShift), .. WriteShortLE((short)source.HeightScale)];
}
