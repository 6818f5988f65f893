using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A waypoint group: a map object whose members name waypoints.
/// </summary>
public class WaypointGroup : MapObject
{
    /// <summary>Word index of <see cref="ConditionRef"/> in the record.</summary>
    public const int ConditionRefWord = 0x00000001;

    /// <summary>Word index of <see cref="RandomTableKey"/> in the record.</summary>
    public const int RandomTableKeyWord = 0x00000002;

    /// <summary>
    /// Word 1 of the record.
    /// </summary>
    public short ConditionRef { get; set; }

    /// <summary>
    /// Word 2 of the record.
    /// </summary>
    public short RandomTableKey { get; set; }

    public short Unk06 { get; set; }

    /// <summary>The group's members, each a waypoint guid.</summary>
    public short[] Waypoints { get; set; } = [];
}
