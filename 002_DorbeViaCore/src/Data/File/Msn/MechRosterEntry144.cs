/*
 * Holds one record of the mission file's Mechs row (MissionFile.Mechs) as settable short fields
 * and fixed-size arrays on top of MapObject, with no behaviour of its own.
 */
namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A HERC (row 12): 72 words, the weapons from word 25, their ammunition from word 58.</summary>
public class MechRosterEntry144 : MapObject
{
    public short ConditionRef { get; set; }
    public short RandomTableKey { get; set; }
    public short CompoundConditionPartner { get; set; }
    public short AiRadarActive { get; set; }
    public short AiCruiseSpeed { get; set; }
    /// <summary>
    /// Starts as 18 zeros, but a setter may replace it with any length.
    /// </summary>
    public short[] DeadZone { get; set; } = new short[18];
    public short TypeIndex { get; set; }
    /// <summary>
    /// WeaponRefs and WeaponSecondary each start as ten zeros, and OutOfActionReport as 20 zeros.
    /// </summary>
    public short[] WeaponRefs { get; set; } = new short[10];
    public short PositionRef { get; set; }
    public short HeadingRef { get; set; }
    public short PairCount { get; set; }
    public short[] OutOfActionReport { get; set; } = new short[20];
    public short[] WeaponSecondary { get; set; } = new short[10];
    public short Constant2 { get; set; }
    public short EngagementActionRef { get; set; }
    public short DefeatActionRef { get; set; }
    public short StartingCondition { get; set; }
}
