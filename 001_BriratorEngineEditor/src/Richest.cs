using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>What the editor has selected. The guid is the record's, so the choice survives the
/// sync rebuild each edit ends with.</summary>
internal abstract record EditorSelection
{
    /// <summary>Whether the file still carries the object the selection names — an undone add
    /// must not leave the panel pointing past the records.</summary>
    public static bool InFile(MissionFile mission, EditorSelection? selection) => selection switch
    {
        GroupSelection s => Carries(mission.Groups, s.Guid),
        AreaSelection s => Carries(mission.TriggerAreas, s.Guid),
        ActionSelection s => Carries(mission.Actions, s.Guid),
        TimerSelection s => Carries(mission.ActionTimers, s.Guid),
        RouteSelection s => Carries(mission.WaypointGroups, s.Guid),
        ConditionSelection s => Carries(mission.Conditions, s.Guid),
        ObjectSelection { Row: EditorRow.Mech, Guid: var g } => Carries(mission.Mechs, g),
        ObjectSelection { Row: EditorRow.Flyer, Guid: var g } => Carries(mission.Flyers, g),
        ObjectSelection { Row: EditorRow.Base, Guid: var g } => Carries(mission.Bases, g),
        ObjectiveSelection s => s.Record >= 0 && s.Record < (mission.Objectives?.Length ?? 0),
        _ => false,
    };

    /// <summary>
    /// A guid of -1 never counts as carried, even if a record holds it, so an unset guid can't
    /// select a record. A null row carries nothing, so a missing list clears the selection instead
    /// of throwing.
    /// </summary>
    private static bool Carries(System.Collections.Generic.IEnumerable<MapObject>? row, short guid) =>
        guid != -1 && row != null && System.Linq.Enumerable.Any(row, r => r.GUID == guid);
}

/// <summary>One object keyed by its outliner row and its record's guid.</summary>
internal sealed record ObjectSelection(int Row, short Guid) : EditorSelection;

/// <summary>A formation group, by its guid.</summary>
internal sealed record GroupSelection(short Guid) : EditorSelection;

/// <summary>A trigger area, by its guid.</summary>
internal sealed record AreaSelection(short Guid) : EditorSelection;

/// <summary>An action, by its guid.</summary>
internal sealed record ActionSelection(short Guid) : EditorSelection;

/// <summary>A waypoint group, with the chosen waypoint or -1.</summary>
internal sealed record RouteSelection(short Guid, int Waypoint = -1) : EditorSelection;

/// <summary>An objective, by its record index.</summary>
internal sealed record ObjectiveSelection(int Record) : EditorSelection;
