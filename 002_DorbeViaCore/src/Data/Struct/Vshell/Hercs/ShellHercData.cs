using DorbeVia.Core.Data.Struct;

namespace DorbeVia.Core.Data.Struct.Vshell.Hercs;

/// <summary>A vehicle in the shell: its type, build state and fitted weapons by hardpoint.</summary>
public class ShellHercData {
    public short HercId { get; set; }
    public short BuildPercent { get; set; }
    public short BuildMissionsLeft { get; set; }
    public Dictionary<short, UiWeaponEntry> Hardpoints { get; set; } = new();
}

/// <summary>A weapon fitted to a hardpoint.</summary>
public class UiWeaponEntry {
    public short WeaponId { get; set; }
    public short Condition { get; set; }
    public MissileType Guidance { get; set; }
}

/// <summary>A vehicle type's row of the vehicle info table.</summary>
public class HercInfEntry {
    public short HercId { get; set; }
    public short Weight { get; set; }
    public short Speed { get; set; }
    public short HardpointTotal { get; set; }
    public short SalvageReq { get; set; }
    public short Unknown0A { get; set; }
    public short BuildMissionCount { get; set; }
    public short AvailabilityFlag { get; set; }
}
