/*
 * Holds one craft's record: pilot name index, skill, design, weapon slots with their ammo types,
 * and fixed-size byte arrays of condition states.
 */
using System;

namespace DorbeVia.Core.Data.File.Sav;

public class MecEntry
{
    public short PilotNameIndex { get; set; }

    public short Skill { get; set; }

    /// <summary>Design index.</summary>
    public short MechType { get; set; }

    /// <summary>Weapon slots populated.</summary>
    public short SlotCount { get; set; }

    public short Unk3A { get; set; }

    /// <summary>
    /// Starts empty; nothing in this class ties its length to SlotCount or to WeaponAmmoTypes.
    /// </summary>
    public short[] WeaponRefs { get; set; } = Array.Empty<short>();

    public short[] WeaponAmmoTypes { get; set; } = Array.Empty<short>();

    /// <summary>Damage states.</summary>
    public byte[] ExternalConditions { get; set; } = new byte[26];

    public byte[] InternalConditions { get; set; } = new byte[20];

    public byte[] HardpointConditions { get; set; } = new byte[20];
}
