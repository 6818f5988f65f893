/*
 * Reads and writes the starting herc bays as a short count followed by one record per bay. Each
 * record holds a bay id, the herc's id, build percent and missions left, then a counted set of
 * hardpoints. Each hardpoint holds a weapon id, a condition and a guidance type. After the bay id,
 * the per-herc layout matches the single-herc layout of InitHercTransformer.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Io.Transform.Shell;

public class HercsStartTransformer : ByteTransformer<Hercs> {
    
    public override Hercs Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var data = new Hercs();
        var total = IndexShortLE();
        data.Data = new Hercs.Entry[total];
        for (var i = 0; i < data.Data.Length; i++) {
            var entry = data.AddEntry();
            entry.Herc = new ShellHercData();
            entry.BayId = IndexShortLE();
            entry.Herc.HercId = IndexShortLE();
            entry.Herc.BuildPercent = IndexShortLE();
            entry.Herc.BuildMissionsLeft = IndexShortLE();
            var hardpoints = IndexShortLE();
            entry.Herc.Hardpoints = new Dictionary<short, UiWeaponEntry>();
            // A repeated hardpoint id overwrites the earlier weapon, so the dictionary may hold
            // fewer entries than this count, and Write then emits the smaller count.
            for (short j = 0; j < hardpoints; j++) {
                var weaponEntry = new UiWeaponEntry();
                var id = IndexShortLE();
                weaponEntry.WeaponId = IndexShortLE();
                weaponEntry.Condition = IndexShortLE();
                // Guidance is stored as a short id and resolved through MissileType.GetById.
                weaponEntry.Guidance = MissileType.GetById(IndexShortLE());
                entry.Herc.Hardpoints[id] = weaponEntry;
            }
            data.Data[i] = entry;
        }
        return data;
    }

    /// <summary>
    /// Each bay takes 10 bytes plus 8 per hardpoint, so one bay with two hardpoints gives 2 + 10 +
    /// 16 = 28 bytes. Hardpoints are written in the dictionary's enumeration order, and every
    /// weapon needs a non-null Guidance.
    /// </summary>
    public override byte[] Write(Hercs hercs) {
        using var objectStream = new MemoryStream();
        Emit(WriteShortLE((short)hercs.Data.Length));
        for (var i = 0; i < hercs.Data.Length; i++) {
            var entry = hercs.Data[i];
            Emit(WriteShortLE(entry.BayId));
            Emit(WriteShortLE(entry.Herc.HercId));
            Emit(WriteShortLE(entry.Herc.BuildPercent));
            Emit(WriteShortLE(entry.Herc.BuildMissionsLeft));
            Emit(WriteShortLE((short)entry.Herc.Hardpoints.Count));
            foreach (var (id, weapons) in entry.Herc.Hardpoints) {
                Emit(WriteShortLE(id));
                Emit(WriteShortLE(weapons.WeaponId));
                Emit(WriteShortLE(weapons.Condition));
                Emit(WriteShortLE((short)weapons.Guidance.Id));
            }
        }
        return objectStream.ToArray();

        void Emit(byte[] bytes) {
            objectStream.Write(bytes, 0, bytes.Length);
        }
    }
}
