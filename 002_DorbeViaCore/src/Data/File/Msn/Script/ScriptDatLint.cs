namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>What the simulator's load of script.dat can take.</summary>
public static class ScriptDatLint
{
    /// <summary>
    /// The most entries the spawn pass reads from a skipped block (for waypoint groups, the
    /// waypoints of one group), or null for a block it reads whole.
    /// </summary>
    public static int? SkipArrayCap(ScriptBlock block) => block switch
    {
        ScriptBlock.Coordinates => 512,
        ScriptBlock.Headings => 256,
        ScriptBlock.WaypointGroups => 32,
        ScriptBlock.TriggerAreas => 128,
        _ => null,
    };
}
