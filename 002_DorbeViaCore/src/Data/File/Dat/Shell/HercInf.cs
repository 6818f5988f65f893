using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Data.File.Dat.Shell;

/// <summary>The vehicle info table: one entry a vehicle type.</summary>
public class HercInf {

    public HercInf(short total) {
        Data = new HercInfEntry[Math.Max((short)0, total)];
    }

    public HercInfEntry[] Data { get; }

    public short TotalHercs => (short)Data.Length;
}
