/*
 * Reads and writes repair cost figures, all as little-endian shorts. The layout is a chassis
 * scale, 6 external group percentages, 9 internal percentages and a weapon scale, then a counted
 * list of weapon values.
 */
using DorbeVia.Core.Data.File.Dat.Shell;

namespace DorbeVia.Core.Io.Transform.Shell;

public class DamageRepairCostTransformer : ByteTransformer<DamageRepairCost> {

    public override DamageRepairCost Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);

        // Object initializer assignments run top to bottom, which keeps these reads in file order.
        // The fixed part is 2 + 12 + 18 + 2 = 34 bytes.
        var data = new DamageRepairCost {
            ChassisScale = IndexShortLE(),
            ExternalGroupPercent = IndexShortLEArray(6),
            InternalPercent = IndexShortLEArray(9),
            WeaponScale = IndexShortLE()
        };
        var wepTotal = IndexShortLE();
        // A zero or negative count yields an empty array instead of a read.
        data.WeaponValue = wepTotal > 0 ? IndexShortLEArray(wepTotal) : Array.Empty<short>();
        return data;
    }

    public override byte[] Write(DamageRepairCost data) {
        using var bytes = new MemoryStream();

        // Arrays are written at their actual length, so ExternalGroupPercent and InternalPercent
        // must hold 6 and 9 items for Parse to read the output correctly.
        Emit(data.ChassisScale);
        foreach (var t in data.ExternalGroupPercent) {
            Emit(t);
        }

        foreach (var t in data.InternalPercent) {
            Emit(t);
        }

        Emit(data.WeaponScale);
        Emit((short) data.WeaponValue.Length);
        foreach (var t in data.WeaponValue) {
            Emit(t);
        }
        return bytes.ToArray();

        void Emit(short value) {
            var typeBytes = WriteShortLE(value);
            bytes.Write(typeBytes, 0, typeBytes.Length);
        }
    }
}
