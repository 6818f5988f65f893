using System.Numerics;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// What else sits on a clicked map point, each listed with a link to it.
/// </summary>
internal sealed class PointSharers
{
    // Record rows a shared point can belong to.
    private const int RouteRow   = 8;
    private const int AreaRow    = 9;
    private const int OrderRow   = 15;
    private const int GroupRow   = 16;
    private const int ObjectiveRow = 17;

    private readonly MissionDocument _source;
    private readonly MissionIndex    _index;
    private readonly PanelLinks      _links;

    public PointSharers(MissionDocument source, MissionIndex index, PanelLinks links)
    {
        _source = source;
        _index  = index;
        _links  = links;
    }

    private MissionNames Names => _links.Names;

    /// <summary>
    /// The list itself – one link per thing sharing this point. Nothing is drawn when it
    /// is not shared at all.
    /// </summary>
    public void Draw(IReadOnlyList<PointRef> sharers,
                     string heading = "Also on this spot, moving with it:",
                     bool aloneNote = true)
    {
        if (sharers.Count == 0) return;

        // Scoping ids by the heading lets two of these lists share a window without their link ids
        // clashing.
        ImGui.PushID(heading);
        ImGui.TextWrapped(heading);

        // A waypoint and a corner can be the same row several times at once, and each
        // gets its own line. An objective is named once, and an order that no group
        // runs draws no link.
        var drawn       = new HashSet<(int Row, short Guid, int Field)>();
        var templates   = 0;
        var ungrouped   = 0;

        foreach (var sharer in sharers)
        {
            if (sharer.Record.Row == ObjectiveRow)
            {
                // Name each objective once, however many of its points sit here.
                if (drawn.Add((ObjectiveRow, 0, sharer.Record.Index)))
                    Shown(() => _links.Objective(sharer.Record.Index));
                continue;
            }

            // A record that cannot be found is counted the same as one whose GUID is -1, as a
            // random-table template.
            var guid = _source.RecordAt(sharer.Record)?.GUID ?? -1;
            if (guid == -1) { templates++; continue; }

            switch (sharer.Record.Row)
            {
                case RouteRow:
                {
                    // Keyed by waypoint, not by entry, so the closing entry of a closed route and
                    // its first point give one line. Entries that match no waypoint share -1 and
                    // give one "a waypoint" line per route.
                    var waypoint = Waypoint(guid, sharer.Field);
                    if (!drawn.Add((RouteRow, guid, waypoint))) break;
                    Shown(() => WaypointLink(guid, waypoint));
                    break;
                }
                case AreaRow:
                    if (!drawn.Add((AreaRow, guid, sharer.Field))) break;
                    Shown(() => CornerLink(guid, sharer.Field));
                    break;
                // Rows 12 to 14 give one link per record, however many of its fields sit here.
                case 12:
                case 13:
                case 14:
                    if (drawn.Add((sharer.Record.Row, guid, 0)))
                        Shown(() => _links.Object(new ObjectKey(sharer.Record.Row, guid)));
                    break;
                case OrderRow:
                    var orders = _index.OrderSlots(guid);
                    // An order with no slots is counted once per GUID under the -1 key. Slots are
                    // keyed by group and slot, so a slot reached twice is listed once.
                    if (orders.Count == 0 && drawn.Add((OrderRow, guid, -1))) ungrouped++;
                    foreach (var slot in orders.Where(s => drawn.Add((OrderRow, s.Group, s.Slot))))
                        Shown(() => OrderLink(slot));
                    break;
                case GroupRow:
                    if (drawn.Add((GroupRow, guid, 0)))
                        Shown(() => _links.ShortLayoutGroup(guid));
                    break;
            }
        }

        if (templates > 0)
            ImGui.TextWrapped(templates == 1 ? "1 template of a random table"
                                             : $"{templates} templates of random tables");
        if (ungrouped > 0)
            ImGui.TextWrapped(ungrouped == 1 ? "1 order no group runs"
                                             : $"{ungrouped} orders no group runs");

        if (aloneNote) EditorText.Note("Alt+drag to move it alone.");
        ImGui.PopID();

        // Each link gets an id of its own, so two links with the same text stay apart.
        void Shown(Action draw) { ImGui.PushID(drawn.Count); draw(); ImGui.PopID(); }
    }

    // The waypoint a route entry is; on a closed route the last point is the first.
    private int Waypoint(short route, int entry)
    {
        // An unknown route gives -1, which WaypointLink words as "a waypoint".
        if (_index.Route(route) is not {} planned) return -1;

        var waypoint = -1;
        for (var i = 0; i < planned.Entries.Count; i++)
        {
            if (planned.Entries[i] == entry)
            {
                waypoint = i;
                break;
            }
        }
        // On a closed route with 4 points, the entry at index 3 is reported as waypoint 0. An
        // entry that is not found stays -1.
        return planned.Closed && waypoint == planned.Points.Count - 1 ? 0 : waypoint;
    }

    private void WaypointLink(short route, int waypoint)
    {
        var title   = Names.Route(route);
        var which   = waypoint >= 0 ? MissionText.WaypointInSentence(waypoint) : "a waypoint";
        _links.Link(title with { Text = $"{title.Text}: {which}" },
                    new RouteSelection(route, waypoint));
    }

    private void CornerLink(short area, int corner)
    {
        var title = Names.Area(area);
        // A circle has only a center, whatever the field. An area the index cannot find is worded
        // by corner.
        var which = _index.Area(area) is {} planned
            && planned.Area.Shape == MissionTriggerShape.Circle
                ? "center" : $"corner {corner + 1}";
        _links.Link(title with { Text = $"{title.Text}: {which}" }, new AreaSelection(area));
    }

    private void OrderLink(EndsOrder slot)
    {
        var title = Names.GroupBrief(slot.Group);
        // Slots count from 0, so slot 0 is passed to Ordinal as 1.
        _links.Link(title with { Text = $"{MissionText.Ordinal(slot.Slot + 1)} order of {title.Text}" },
                    new GroupSelection(slot.Group));
    }
}
