namespace DorbeVia.Core.Data.File.Dat.Sim;

/// <summary>A zone's header (ZONEn.DAT): how big its cells are and how high a height step stands.</summary>
public sealed class ZoneDat
{
    /// <summary>A cell is 2^CellSizeShift world units across.</summary>
    public int CellSizeShift { get; set; }

    /// <summary>World units a height step stands for.</summary>
    public int HeightScale { get; set; }
}
