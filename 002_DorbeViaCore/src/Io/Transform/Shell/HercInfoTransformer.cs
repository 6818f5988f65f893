/*
 * Reads and writes a table of per-herc stats: a short count followed by 16-byte records of eight
 * shorts each. The field order is HercId, Weight, Speed, HardpointTotal, SalvageReq, Unknown0A,
 * BuildMissionCount, AvailabilityFlag.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Io.Transform.Shell;

public class HercInfoTransformer : ByteTransformer<HercInf> {

    public override HercInf Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var total = IndexShortLE();
        // Records are stored by index into Data, which the code relies on having room for total
        // items.
        var wgInfo = new HercInf(total);
        for (short i = 0; i < total; i++) {
            var unk = new HercInfEntry();
            unk.HercId = IndexShortLE();
            unk.Weight = IndexShortLE();
            unk.Speed = IndexShortLE();
            unk.HardpointTotal = IndexShortLE();
            unk.SalvageReq = IndexShortLE();
            unk.Unknown0A = IndexShortLE();
            unk.BuildMissionCount = IndexShortLE();
            unk.AvailabilityFlag = IndexShortLE();
            wgInfo.Data[i] = unk;
        }
        return wgInfo;
    }

    /// <summary>
    /// The count written is TotalHercs, but every item in Data is written, so the two must match.
    /// Example: three hercs give 2 + 3 × 16 = 50 bytes.
    /// </summary>
    public override byte[] Write(HercInf data) {
        using var objectBytes = new MemoryStream();
        Emit(WriteShortLE(data.TotalHercs));
        foreach (var unk in data.Data) {
            Emit(WriteShortLE(unk.HercId));
            Emit(WriteShortLE(unk.Weight));
            Emit(WriteShortLE(unk.Speed));
            Emit(WriteShortLE(unk.HardpointTotal));
            Emit(WriteShortLE(unk.SalvageReq));
            Emit(WriteShortLE(unk.Unknown0A));
            Emit(WriteShortLE(unk.BuildMissionCount));
            Emit(WriteShortLE(unk.AvailabilityFlag));
        }
        return objectBytes.ToArray();
        
        void Emit(byte[] bytes) {
            objectBytes.Write(bytes, 0, bytes.Length);
        }
    }
}
