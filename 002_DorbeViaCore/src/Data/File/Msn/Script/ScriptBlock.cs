namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>script.dat's blocks, numbered in section order from 1; mission rows 6 to 17 fill blocks 1 to 12.</summary>
public enum ScriptBlock
{
    Coordinates = 1,
    Headings,
    WaypointGroups,
    TriggerAreas,
    Actions,
    ActionTimers,
    Mechs,
    Flyers,
    Bases,
    Orders,
    Groups,
    Objectives,
    ObjectiveTextRefs,
}
