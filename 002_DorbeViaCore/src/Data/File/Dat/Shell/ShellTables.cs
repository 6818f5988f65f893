using DorbeVia.Core.Data.Struct;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;

namespace DorbeVia.Core.Data.File.Dat.Shell;

/// <summary>The starting vehicles, each in its bay.</summary>
public class Hercs {

    public Entry[] Data { get; set; } = [];

    public Entry AddEntry() => new();

    public class Entry {
        public short BayId { get; set; }
        public ShellHercData Herc { get; set; }
    }
}

/// <summary>One starting vehicle, with the bytes it was read from.</summary>
public class InitHerc {
    public ShellHercData Data { get; set; }
    public byte[] RawBytes { get; set; }
}

/// <summary>The damage repair costs: chassis and weapon scales, group and internal percentages, weapon values.</summary>
public class DamageRepairCost {
    public short ChassisScale { get; init; }
    public short[] ExternalGroupPercent { get; init; } = new short[6];
    public short[] InternalPercent { get; init; } = new short[9];
    public short WeaponScale { get; init; }
    public short[] WeaponValue { get; set; } = [];
}

/// <summary>The career's missions, by sector.</summary>
public class CareerMissions {
    public Dictionary<MissionSector, int[]> Sectors { get; set; } = new();

    /// <summary>Every sector record in file order, repeats included.</summary>
    public List<(short SectorId, int[] Missions)> Stages { get; } = [];
}
