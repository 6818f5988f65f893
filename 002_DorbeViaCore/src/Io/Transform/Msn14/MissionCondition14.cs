using DorbeVia.Core.Data.File.Msn;

namespace DorbeVia.Core.Io.Transform.Msn14;

/// <summary>
/// A condition (row 1): 7 words. What words 3 to 5 mean depends on <see cref="Type"/>, one of
/// <see cref="RecordType"/>'s.
/// </summary>
public class MissionCondition14 : MapObject
{
    /// <summary>The condition this one requires; a range's draw or table.</summary>
    public short ConditionRef { get; set; }
    public short Type { get; set; }
    public short FlagIndexOrRangeLower { get; set; }
    public short OperatorOrRangeUpperOrResult { get; set; }
    public short ComparisonOperand { get; set; }
    public short LatestDraw { get; set; }
}
