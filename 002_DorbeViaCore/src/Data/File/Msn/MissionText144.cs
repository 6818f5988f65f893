namespace DorbeVia.Core.Data.File.Msn;

using System.IO;

/// <summary>The simulator's text package, at <c>0x70E2</c>: 144 bytes.</summary>
public class MissionText144
{
    /// <summary>Word <c>0</c> holds the record's condition reference, or <c>-1</c> for always.</summary>
    public const int ConditionRefWord = 0;

    /// <summary>
    /// Words <c>1</c> to <c>10</c> hold the objectives list's lines, <c>-1</c> where unused.
    /// </summary>
    public const int ObjectiveLinesWord = 1;

    /// <summary>Word <c>71</c> holds the record's movie reference, or <c>-1</c> for none.</summary>
    public const int MovieRefWord = 71;

    public short ConditionRef { get; set; }
    /// <summary>
    /// Ten objective slots, -1 where empty; the editing code keeps the filled slots packed from
    /// slot 0.
    /// </summary>
    public short[] ObjectiveLines { get; set; } = new short[10];
    /// <summary>
    /// Briefing and intelligence each hold thirty slots, the figure Capacity in MissionTextEditing
    /// gives.
    /// </summary>
    public short[] BriefingLines { get; set; } = new short[30];
    public short[] IntelligenceLines { get; set; } = new short[30];

    public short MovieRef { get; set; }

    /// <summary>Creates an undecorated package record.</summary>
    public MissionText144()
    {
    }
}
