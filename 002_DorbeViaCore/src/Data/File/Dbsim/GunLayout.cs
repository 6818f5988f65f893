namespace DorbeVia.Core.Data.File.Dbsim;

/// <summary>A chassis' hardpoints (gl\NAME.GL), each with the loadout slot that arms it.</summary>
public sealed class GunLayout
{
    public GunHardpoint[] Hardpoints { get; set; } = [];
}

public sealed record GunHardpoint(int LoadoutSlot);
