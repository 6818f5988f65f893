/*
 * Reads and writes a herc graphics layout made of three parts in fixed order. First comes a
 * counted set of body images keyed by a short, then one internal image, then a counted set of
 * hardpoint groups, each holding a list of images. Every image is 12 bytes of origin, frame id and
 * blit flags, with a 2-byte key or id in front and no outline fields. Parse and Write must keep
 * the same field order because the data has no markers.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Io.Transform.Shell;

public class RprHercTransform : ByteTransformer<RprHerc> {    
    
    public override RprHerc Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var data = new RprHerc();
        
        data.BodyImgTotal = IndexShortLE();
        var bodyImages = new Dictionary<short, UiImageDBA>();
        // Each body image record is 14 bytes: key, two int origins, frame id and blit flags. A
        // repeated key overwrites the earlier image.
        for (var i = 0; i < data.BodyImgTotal; i++) {
            var dba = new UiImageDBA();
            var key = IndexShortLE();
            dba.OriginX = IndexIntLE();
            dba.OriginY = IndexIntLE();
            dba.FrameId = IndexShortLE();
            dba.BlitFlags = UiImageDBA.BlitFlag.Get(IndexShortLE());
            bodyImages[key] = dba;
        }
        data.BodyImages = bodyImages;

        // The internal image has the same 14-byte layout, with an id in place of a key.
        var internalImage = new UiHardpointGraphic();
        internalImage.Id = IndexShortLE();
        internalImage.OriginX = IndexIntLE();
        internalImage.OriginY = IndexIntLE();
        internalImage.FrameId = IndexShortLE();
        internalImage.BlitFlags = UiImageDBA.BlitFlag.Get(IndexShortLE());
        data.InternalImage = internalImage;
        
        // TotalHardpoints keeps the count as read, even if repeated hardpoint ids leave the
        // dictionary smaller.
        var totalWeapons = IndexShortLE();
        data.TotalHardpoints = totalWeapons;
        var hardpoints = new Dictionary<short, UiHardpointGraphic[]>();
        for (var i = 0; i < totalWeapons; i++) {
            var hardpointId = IndexShortLE();
            var total = IndexShortLE();
            var wg = new UiHardpointGraphic[total];
            for (var j = 0; j < total; j++) {
                var dba = new UiHardpointGraphic();
                dba.Id = IndexShortLE();
                dba.OriginX = IndexIntLE();
                dba.OriginY = IndexIntLE();
                dba.FrameId = IndexShortLE();
                dba.BlitFlags = UiImageDBA.BlitFlag.Get(IndexShortLE());
                wg[j] = dba;
            }
            hardpoints[hardpointId] = wg;
        }
        data.WeaponHardpoints = hardpoints;
        return data;
    }

    /// <summary>
    /// BodyImgTotal and TotalHardpoints are written as the counts while the records come from the
    /// dictionaries, so each count must equal its dictionary's size. Example: one body image and
    /// one hardpoint with one image give 2 + 14 + 14 + 2 + 4 + 14 = 50 bytes.
    /// </summary>
    public override byte[] Write(RprHerc data) {
        using var outStream = new MemoryStream();
        Emit(WriteShortLE(data.BodyImgTotal));
        foreach (var id in data.BodyImages.Keys) {
            var img = data.BodyImages[id];
            Emit(WriteShortLE(id));
            // WriteUiImage returns the 12 bytes that follow the key as a separate array.
            Emit(WriteUiImage(img));
        }

        Emit(WriteShortLE(data.InternalImage.Id));
        Emit(WriteIntLE(data.InternalImage.OriginX));
        Emit(WriteIntLE(data.InternalImage.OriginY));
        Emit(WriteShortLE(data.InternalImage.FrameId));
        Emit(WriteShortLE(data.InternalImage.BlitFlags.Val));
        
        Emit(WriteShortLE(data.TotalHardpoints));
        foreach (var hardpointId in data.WeaponHardpoints.Keys) {
            var weaponSet = data.WeaponHardpoints[hardpointId];
            Emit(WriteShortLE(hardpointId));
            Emit(WriteShortLE((short)weaponSet.Length));
            for (var i = 0; i < weaponSet.Length; i++) {
                var img = weaponSet[i];
                Emit(WriteShortLE(img.Id));
                Emit(WriteIntLE(img.OriginX));
                Emit(WriteIntLE(img.OriginY));
                Emit(WriteShortLE(img.FrameId));
                Emit(WriteShortLE(img.BlitFlags.Val));
            }
        }
        return outStream.ToArray();

        void Emit(byte[] bytes) {
            outStream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Builds one body image record, minus its key, in its own stream and returns it as a byte
    /// array for the caller's Emit.
    /// </summary>
    private byte[] WriteUiImage(UiImageDBA img) {
        using var bass = new MemoryStream();
        Emit(WriteIntLE(img.OriginX));
        Emit(WriteIntLE(img.OriginY));
        Emit(WriteShortLE(img.FrameId));
        Emit(WriteShortLE(img.BlitFlags.Val));
        return bass.ToArray();

        void Emit(byte[] bytes) {
            bass.Write(bytes, 0, bytes.Length);
        }
    }
}
