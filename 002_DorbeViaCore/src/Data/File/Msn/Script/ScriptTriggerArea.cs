namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>
/// A trigger area: a box's two corner points, or a circle's centre point and radius.
/// </summary>
public class ScriptTriggerArea
{
    /// <summary>0 for a box, 1 for a circle.</summary>
    public short Shape { get; set; }

    /// <summary>A circle's centre, or a box's first corner.</summary>
    public short PointRef { get; set; }

    /// <summary>A box's other corner, or a circle's radius.</summary>
    public short SecondPointOrRadius { get; set; }
}
