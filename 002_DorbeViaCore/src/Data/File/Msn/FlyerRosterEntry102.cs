/*
 * Holds one record of the mission file's Flyers row (MissionFile.Flyers) as settable short fields
 * on top of MapObject, with no behaviour of its own.
 */
namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A flyer (row 13): 51 words, the position at word 24, the type at word 26.</summary>
public class FlyerRosterEntry102 : MapObject
{
    public short ConditionRef { get; set; }
    public short RandomTableKey { get; set; }
    public short Unk06 { get; set; }
    /// <summary>
    /// FlagSpan and OutOfActionReport each start as 20 zeros, but a setter may replace either with
    /// an array of any length.
    /// </summary>
    public short[] FlagSpan { get; set; } = new short[20];
    public short PositionRef { get; set; }
    public short HeadingRef { get; set; }
    public short TypeIndex { get; set; }
    public short PairCount { get; set; }
    public short[] OutOfActionReport { get; set; } = new short[20];
    public short EngagementActionRef { get; set; }
    public short DefeatActionRef { get; set; }
    public short UnkVal_100 { get; set; }
}
