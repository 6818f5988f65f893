namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>A waypoint group: the waypoints it names.</summary>
public class ScriptWaypointGroup
{
    /// <summary>
    /// Each entry is a waypoint guid; the list defaults to empty, not null.
    /// </summary>
    public short[] Waypoints { get; set; } = [];
}
