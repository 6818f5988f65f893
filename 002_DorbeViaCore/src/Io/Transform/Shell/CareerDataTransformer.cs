/*
 * Maps mission sectors to lists of stage values. Parse reads a short sector count, then for each
 * sector a short id, a short list length and that many shorts; Write emits the same layout from
 * the Sectors dictionary.
 */
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Data.Struct;

namespace DorbeVia.Core.Io.Transform.Shell;

public class CareerDataTransformer : ByteTransformer<CareerMissions> {

    public override CareerMissions Parse(byte[]? inputArray) {
        if (inputArray == null || inputArray.Length == 0) {
            return null;
        }
        SetBytes(inputArray);
        var data = new CareerMissions();
        
        var secTotal = IndexShortLE();
        var sectors = new Dictionary<MissionSector, int[]>();
        for (var i = 0; i < secTotal; i++) {
            var sectorId = IndexShortLE();
            var sector = MissionSector.GetById(sectorId);
            var set = new int[IndexShortLE()];
            for (var j = 0; j < set.Length; j++) {
                set[j] = IndexShortLE();
            }
            sectors[sector] = set;
            // Stages keeps every sector in file order, repeats included, while Sectors keeps only
            // the last set for a given sector key. Write uses only Sectors.
            data.Stages.Add((sectorId, set));
        }

        data.Sectors = sectors;
        return data;
    }

    public override byte[] Write(CareerMissions data) {
        using var outStream = new MemoryStream();
        Emit(WriteShortLE((short)data.Sectors.Values.Count));
        foreach (var sector in data.Sectors.Keys) {
            Emit(WriteShortLE(sector.Id));
            var set = data.Sectors[sector];
            Emit(WriteShortLE((short)set.Length));
            for (var j = 0; j < set.Length; j++) {
                // Values were widened from shorts on parse; a value outside the short range will
                // not come back unchanged through this cast.
                Emit(WriteShortLE((short)set[j]));
            }
        }
        return outStream.ToArray();

        void Emit(byte[] bytes) {
            outStream.Write(bytes, 0, bytes.Length);
        }
    }
}
