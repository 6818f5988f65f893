/*
 * Converts between the byte layout of a herc arm graphics record and an ArmHerc object. Parse
 * reads the bytes through the base class's little-endian cursor: SetBytes is called first, then
 * IndexShortLE and IndexIntLE in file order. Write rebuilds the same layout in a MemoryStream. The
 * layout is a top graphic and a bottom graphic, each preceded by its part id, then a weapon count
 * followed by one group of graphics per hardpoint. Nothing in the data marks field boundaries, so
 * reads and writes must keep exactly this order.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Io.Transform.Shell;

public class ArmHercTransformer : ByteTransformer<ArmHerc> {

    /// <summary>
    /// Returns null for null or empty input. The top and bottom blocks are 22 bytes each: a short
    /// part id, four ints for origin and outline, a short frame id and a short of blit flags. A
    /// file with no weapons is therefore 22 + 22 + 2 = 46 bytes.
    /// </summary>
    public override ArmHerc Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var data = new ArmHerc();
        
        data.TopImgPartId = IndexShortLE();
        var hercTop = new UiHardpointGraphic();
        hercTop.OriginX = IndexIntLE();
        hercTop.OriginY = IndexIntLE();
        hercTop.OutlineX = IndexIntLE();
        hercTop.OutlineY = IndexIntLE();
        hercTop.FrameId = IndexShortLE();
        hercTop.BlitFlags = UiImageDBA.BlitFlag.Get(IndexShortLE());
        data.HercTopImg = hercTop;
        
        data.BottomImgPartId = IndexShortLE();
        var hercBot = new UiHardpointGraphic();
        hercBot.OriginX = IndexIntLE();
        hercBot.OriginY = IndexIntLE();
        hercBot.OutlineX = IndexIntLE();
        hercBot.OutlineY = IndexIntLE();
        hercBot.FrameId = IndexShortLE();
        hercBot.BlitFlags = UiImageDBA.BlitFlag.Get(IndexShortLE());
        data.HercBotImg = hercBot;

        // TotalWeapons keeps the count as read. If two groups share a hardpoint id, the later one
        // replaces the earlier in the dictionary, leaving fewer entries than this count.
        data.TotalWeapons = IndexShortLE();
        var hardpoints = new Dictionary<short, UiHardpointGraphic[]>();
        for (var i = 0; i < data.TotalWeapons; i++) {
            var hardpointId = IndexShortLE();
            // Each group is a 4-byte header (hardpoint id, image count) followed by 22-byte
            // images, so a group of two images takes 4 + 44 = 48 bytes.
            var total = IndexShortLE();
            var wg = new UiHardpointGraphic[total];
            for (var j = 0; j < total; j++) {
                var img = new UiHardpointGraphic();
                img.Id = IndexShortLE();
                img.OriginX = IndexIntLE();
                img.OriginY = IndexIntLE();
                img.OutlineX = IndexIntLE();
                img.OutlineY = IndexIntLE();
                img.FrameId = IndexShortLE();
                img.BlitFlags = UiImageDBA.BlitFlag.Get(IndexShortLE());
                wg[j] = img;
            }
            hardpoints[hardpointId] = wg;
        }
        data.WeaponHardpoints = hardpoints;
        return data;
    }

    /// <summary>
    /// Fields go out in the same order Parse reads them. The weapon count comes from TotalWeapons
    /// while the groups come from the dictionary, so the two must agree for Parse to read the
    /// output back.
    /// </summary>
    public override byte[] Write(ArmHerc data) {
        using var blob = new MemoryStream();

        WriteToStream(blob, WriteShortLE(data.TopImgPartId));
        WriteUiImage(data.HercTopImg, blob);

        WriteToStream(blob, WriteShortLE(data.BottomImgPartId));
        WriteUiImage(data.HercBotImg, blob);

        WriteToStream(blob, WriteShortLE(data.TotalWeapons));
        foreach (var hardpointId in data.WeaponHardpoints.Keys) {
            var weaponSet = data.WeaponHardpoints[hardpointId];
            WriteToStream(blob, WriteShortLE(hardpointId));
            WriteToStream(blob, WriteShortLE((short)weaponSet.Length));
            foreach (var img in weaponSet) {
                WriteToStream(blob, WriteShortLE(img.Id));
                WriteUiHardpoint(img, blob);
            }
        }
        return blob.ToArray();
    }

    /// <summary>
    /// Writes the 20 bytes that follow a part id. An image that is not a UiHardpointGraphic has no
    /// outline, so its origin is written a second time to keep the record at the size Parse
    /// expects.
    /// </summary>
    private void WriteUiImage(UiImageDBA img, MemoryStream targ) {
        WriteToStream(targ, WriteIntLE(img.OriginX));
        WriteToStream(targ, WriteIntLE(img.OriginY));
        if (img is UiHardpointGraphic hardpoint) {
            WriteToStream(targ, WriteIntLE(hardpoint.OutlineX));
            WriteToStream(targ, WriteIntLE(hardpoint.OutlineY));
        }
        else {
            WriteToStream(targ, WriteIntLE(img.OriginX));
            WriteToStream(targ, WriteIntLE(img.OriginY));
        }
        WriteToStream(targ, WriteShortLE(img.FrameId));
        WriteToStream(targ, WriteShortLE(img.BlitFlags.Val));
    }
    
    /// <summary>
    /// Same 20-byte layout as the hardpoint branch of WriteUiImage; the caller writes the image id
    /// before it.
    /// </summary>
    private void WriteUiHardpoint(UiHardpointGraphic img, MemoryStream targ) {
        WriteToStream(targ, WriteIntLE(img.OriginX));
        WriteToStream(targ, WriteIntLE(img.OriginY));
        WriteToStream(targ, WriteIntLE(img.OutlineX));
        WriteToStream(targ, WriteIntLE(img.OutlineY));
        WriteToStream(targ, WriteShortLE(img.FrameId));
        WriteToStream(targ, WriteShortLE(img.BlitFlags.Val));
    }

    private static void WriteToStream(MemoryStream targ, byte[] bytes) {
        targ.Write(bytes, 0, bytes.Length);
    }
}
