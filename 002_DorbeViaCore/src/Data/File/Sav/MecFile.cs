using System;

namespace DorbeVia.Core.Data.File.Sav;

/// <summary>
/// Both arrays start empty rather than null, so a new instance holds no craft.
/// </summary>
public class MecFile
{
    /// <summary>Slot of the player's machine.</summary>
    public short PlayerEntryIndex { get; set; }

    /// <summary>One entry per craft, in slot order.</summary>
    public MecEntry[] Entries { get; set; } = Array.Empty<MecEntry>();

    /// <summary>Flat weapon-availability matrix.</summary>
    public byte[] WeaponFlags { get; set; } = Array.Empty<byte>();
}
