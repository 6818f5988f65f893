namespace DorbeVia.Core.Data.File.Msn;

/// <summary>The lists of a mission's text package, in its order.</summary>
public enum MissionTextList
{
    Objectives,
    Briefing,
    IntelReport,
}
