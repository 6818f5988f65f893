using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A trigger area record: a box's two corner points, or a circle's centre point and radius.</summary>
public class TriggerArea12 : MapObject
{
    /// <summary>Word index of <see cref="ConditionRef"/> in the record.</summary>
    public const int ConditionRefWord = 1;

    /// <summary>Word index of <see cref="Shape"/> in the record.</summary>
    public const int ShapeWord = 3;

    /// <summary>Word index of <see cref="PointRef"/> in the record.</summary>
    public const int PointRefWord = 4;

    /// <summary>Word index of <see cref="SecondPointOrRadius"/> in the record.</summary>
    public const int SecondPointOrRadiusWord = 5;

    /// <summary>
    /// Word 1 of the record; new areas are written with -1.
    /// </summary>
    public short ConditionRef { get; set; }

    /// <summary>
    /// New areas are written with -1.
    /// </summary>
    public short Unk04 { get; set; }

    /// <summary>0 for a box, 1 for a circle.</summary>
    public short Shape { get; set; }

    /// <summary>A circle's centre, or a box's first corner.</summary>
    public short PointRef { get; set; }

    /// <summary>A box's other corner, or a circle's stored radius.</summary>
    public short SecondPointOrRadius { get; set; }
}
