/*
 * Holds a mission file's group record, row 16, as named fields. MissionFileTransformer reads its
 * 82 words into them in declaration order, after the GUID from MapObject, and writes them back in
 * that order.
 */
namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A group (row 16): 82 words, the members from word 28, the orders from word 48.</summary>
public class MissionGroup164 : MapObject
{
    public short ConditionRef { get; set; }
    public short CompoundConditionPartner { get; set; }
    public short PaintsGround { get; set; }
    public short NearConstant { get; set; }
    /// <summary>
    /// Words 5 to 22. Writing spreads each array whole, so a changed array length changes the
    /// record's size.
    /// </summary>
    public short[] DeadZone { get; set; } = new short[18];
    /// <summary>0 HERCs, 1 flyers, 2 structures.</summary>
    public short MemberKind { get; set; }
    public short FormationId { get; set; }
    public short PositionRef { get; set; }
    public short HeadingRef { get; set; }
    public short RouteRef { get; set; }
    public short[] MemberRefs { get; set; } = new short[20];
    public short[] OrderRefs { get; set; } = new short[10];
    public short Side { get; set; }
    public short DeploymentActionRef { get; set; }
    public short PairCount { get; set; }
    public short[] OutOfActionReport { get; set; } = new short[20];
    public short MapShown { get; set; }
}
