/*
 * Reads and writes a weapon image table and then a guidance panel table. Each table is a short
 * count followed by 12-byte records of a short id, two int origin coordinates and a short frame
 * id.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Io.Transform.Shell;

public class ArmWeapTransformer : ByteTransformer<ArmWeap> {

    public override ArmWeap Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var totalWeapons = IndexShortLE();
        // Entries is filled by index below, so the code relies on it having room for totalWeapons
        // items.
        var data = new ArmWeap(totalWeapons) { TotalWeapons = totalWeapons };
        
        for (var i = 0; i < data.TotalWeapons; i++) {
            var img = new UiHardpointGraphic();
            img.Id = IndexShortLE();
            img.OriginX = IndexIntLE();
            img.OriginY = IndexIntLE();
            img.FrameId = IndexShortLE();
            // Blit flags are not stored in this format, so every image gets Normal; Write likewise
            // omits them.
            img.BlitFlags = UiImageDBA.BlitFlag.Normal;
            data.Entries[i] = img;
        }
        data.TotalGuidancePanels = IndexShortLE();
        var guidanceImgs = new UiHardpointGraphic[data.TotalGuidancePanels];
        for (var i = 0; i < data.TotalGuidancePanels; i++) {
            var img = new UiHardpointGraphic();
            img.Id = IndexShortLE();
            img.OriginX = IndexIntLE();
            img.OriginY = IndexIntLE();
            img.FrameId = IndexShortLE();
            img.BlitFlags = UiImageDBA.BlitFlag.Normal;
            guidanceImgs[i] = img;
        }
        data.GuidancePanels = guidanceImgs;
        return data;
    }

    /// <summary>
    /// Loop bounds come from TotalWeapons and TotalGuidancePanels rather than from the array
    /// lengths, so neither count may exceed its array. Example: two weapons and one panel give 2 +
    /// 24 + 2 + 12 = 40 bytes.
    /// </summary>
    public override byte[] Write(ArmWeap data) {
        using var objectBytes = new MemoryStream();
        Emit(WriteShortLE(data.TotalWeapons));
        for (var i = 0; i < data.TotalWeapons; i++) {
            var img = data.Entries[i];
            Emit(WriteShortLE(img.Id));
            Emit(WriteIntLE(img.OriginX));
            Emit(WriteIntLE(img.OriginY));
            Emit(WriteShortLE(img.FrameId));
        }
        Emit(WriteShortLE(data.TotalGuidancePanels));
        for (var i = 0; i < data.TotalGuidancePanels; i++) {
            var img = data.GuidancePanels[i];
            Emit(WriteShortLE(img.Id));
            Emit(WriteIntLE(img.OriginX));
            Emit(WriteIntLE(img.OriginY));
            Emit(WriteShortLE(img.FrameId));
        }
        return objectBytes.ToArray();

        void Emit(byte[] bytes) {
            objectBytes.Write(bytes, 0, bytes.Length);
        }
    }
}
