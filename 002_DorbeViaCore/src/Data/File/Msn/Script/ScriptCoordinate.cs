namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>Three 32-bit words: X, Y and Z.</summary>
public class ScriptCoordinate
{
    /// <summary>
    /// Twelve bytes a coordinate, read in X, Y, Z order.
    /// </summary>
    public int X { get; set; }

    public int Y { get; set; }

    public int Z { get; set; }
}
