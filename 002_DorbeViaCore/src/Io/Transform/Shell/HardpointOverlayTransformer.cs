/*
 * Stores a list of rectangular overlay areas for each herc. The layout is a short herc count, then
 * for each herc its short id, a short area count and four ints per area (X0, Y0, X1, Y1).
 */
using DorbeVia.Core.Data.File.Dat.Shell;

namespace DorbeVia.Core.Io.Transform.Shell;

public class HardpointOverlayTransformer : ByteTransformer<HardpointOverlayConfig> {
    
    public override HardpointOverlayConfig Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var data = new HardpointOverlayConfig();
        var total = IndexShortLE();
        var entries = new HardpointOverlayConfig.Herc[total];
        for (var i = 0; i < entries.Length; i++) {
            var herc = data.NewEntry();
            herc.HercId = IndexShortLE();
            var segCnt = IndexShortLE();
            var segs = new HardpointOverlayConfig.Herc.OverlayArea[segCnt];
            for (var j = 0; j < segs.Length; j++) {
                var boundsSeg = herc.NewSegment();
                // Area ids are not in the file. Each is set to its position, so after a round trip
                // Id equals the array index whatever it held before.
                boundsSeg.Id = j;
                boundsSeg.X0 = IndexIntLE();
                boundsSeg.Y0 = IndexIntLE();
                boundsSeg.X1 = IndexIntLE();
                boundsSeg.Y1 = IndexIntLE();
                segs[j] = boundsSeg;
            }
            herc.Areas = segs;
            entries[i] = herc;
        }
        data.Entries = entries;
        return data;
    }

    /// <summary>
    /// Both counts come from array lengths, so the written counts match the records that follow.
    /// Example: one herc with two areas takes 2 + 4 + 2 × 16 = 38 bytes.
    /// </summary>
    public override byte[] Write(HardpointOverlayConfig data) {
        using var outStream = new MemoryStream();
        Emit(WriteShortLE((short) data.Entries.Length));
        for (var i = 0; i < data.Entries.Length; i++) {
            var wgInf = data.Entries[i];
            Emit(WriteShortLE(wgInf.HercId));
            Emit(WriteShortLE((short) wgInf.Areas.Length));
            for (var j = 0; j < wgInf.Areas.Length; j++) {
                var bounds = wgInf.Areas[j];
                Emit(WriteIntLE(bounds.X0));
                Emit(WriteIntLE(bounds.Y0));
                Emit(WriteIntLE(bounds.X1));
                Emit(WriteIntLE(bounds.Y1));
            }
        }
        return outStream.ToArray();

        void Emit(byte[] bytes) {
            outStream.Write(bytes, 0, bytes.Length);
        }
    }
}
