/*
 * Reads and writes a single starting herc with no count or bay id. The layout is a short herc id,
 * build percent, build missions left and hardpoint count, then 8 bytes per hardpoint: id, weapon
 * id, condition and guidance type id.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Io.Transform.Shell;

public class InitHercTransformer : ByteTransformer<InitHerc> {

    public override InitHerc Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        // RawBytes holds the same input array reference. Write ignores it and rebuilds the bytes
        // from Data, so only changes made to Data are saved.
        var data = new InitHerc { RawBytes = inputArray };
        var herc = new ShellHercData();
        herc.HercId = IndexShortLE();
        herc.BuildPercent = IndexShortLE();
        herc.BuildMissionsLeft = IndexShortLE();
        var hardpoints = IndexShortLE();
        herc.Hardpoints = new Dictionary<short, UiWeaponEntry>();
        for (short i = 0; i < hardpoints; i++) {
            var weaponEntry = new UiWeaponEntry();
            var id = IndexShortLE();
            weaponEntry.WeaponId = IndexShortLE();
            weaponEntry.Condition = IndexShortLE();
            weaponEntry.Guidance = MissileType.GetById(IndexShortLE());
            // A repeated hardpoint id replaces the earlier entry.
            herc.Hardpoints[id] = weaponEntry;
        }
        data.Data = herc;
        return data;
    }

    /// <summary>
    /// Example: three hardpoints give 8 + 3 × 8 = 32 bytes. Each hardpoint needs a non-null
    /// Guidance, since its Id is read here.
    /// </summary>
    public override byte[] Write(InitHerc data) {
        var herc = data.Data;
        using var output = new MemoryStream();
        Emit(WriteShortLE(herc.HercId));
        Emit(WriteShortLE(herc.BuildPercent));
        Emit(WriteShortLE(herc.BuildMissionsLeft));
        Emit(WriteShortLE((short)herc.Hardpoints.Count));
        foreach (var id in herc.Hardpoints.Keys) {
            var hp = herc.Hardpoints[id];
            Emit(WriteShortLE(id));
            Emit(WriteShortLE(hp.WeaponId));
            Emit(WriteShortLE(hp.Condition));
            Emit(WriteShortLE((short)hp.Guidance.Id));
        }
        return output.ToArray();

        void Emit(byte[] bytes) {
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
