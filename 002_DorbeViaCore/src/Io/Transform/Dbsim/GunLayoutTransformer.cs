using DorbeVia.Core.Data.File.Dbsim;

namespace DorbeVia.Core.Io.Transform.Dbsim;

/// <summary>Reads and writes a .GL: a little-endian short count of hardpoints, then each one's loadout slot as a
/// short.</summary>
public sealed class GunLayoutTransformer : ByteTransformer<GunLayout?>
{
    /// <summary>Null when the bytes are fewer than the count gives.</summary>
    public override GunLayout? Parse(byte[]? inputArray)
    {
        if (inputArray is null || inputArray.Length < 2) return null;
        SetBytes(inputArray);
        var count = IndexShortLE();
        if (count < 0 || inputArray.Length < 2 + count * 2) return null;
        return new GunLayout { Hardpoints = [.. IndexShortLEArray(count).Select(slot => new GunHardpoint(slot))] };
    }

    public override byte[] Write(GunLayout? source) =>
        [.. WriteShortLE((short)source!.Hardpoints.Length), .. source.Hardpoints.SelectMany(hardpoint => WriteShortLE((short)hardpoint.LoadoutSlot))];
}
