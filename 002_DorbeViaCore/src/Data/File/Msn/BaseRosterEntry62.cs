/*
 * Holds one record of the mission file's Bases row (MissionFile.Bases) as settable short fields on
 * top of MapObject, with no behaviour of its own.
 */
namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A structure or ground vehicle (row 14): 31 words, the type at word 4.</summary>
public class BaseRosterEntry62 : MapObject
{
    public short ConditionRef { get; set; }
    public short RandomTableKey { get; set; }
    public short Unk06 { get; set; }
    public short TypeIndex { get; set; }
    public short PositionRef { get; set; }
    public short HeadingRef { get; set; }
    public short PairCount { get; set; }
    /// <summary>
    /// Starts as 20 zeros, but a setter may replace it with any length.
    /// </summary>
    public short[] OutOfActionReport { get; set; } = new short[20];
    public short EngagementActionRef { get; set; }
    public short DefeatActionRef { get; set; }
    public short StartingCondition { get; set; }
}
