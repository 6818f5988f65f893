/*
 * Draws the editor panel for one selected route: its name, whether it loops, which groups walk or
 * reference it, its waypoints, edit buttons, coordinate fields for the selected waypoint and
 * deletion. Draw runs with the current RouteSelection and, when the mission index has no placed
 * route for its guid, shows only a note and the delete control. Buttons never change the mission
 * themselves; they call Request methods on RouteEditor, OrderEditor or RoutePlacing, whose Why
 * strings disable them beforehand and whose Failure text is shown after them. Waypoint counts
 * leave out the last stored point of a closed route.
 */
using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using ImGuiNET;
using Silk.NET.Input;

namespace Brirator.Engine.Editor;

/// <summary>
/// The editable waypoint list of the route chosen in the table: the groups that walk or reference it, its waypoints, the edits
/// to them, the position of the selected one and deleting the route.
/// </summary>
internal sealed class RouteView
{
    // The heads-down map marks no more than this many points of the player's route.
    private const int MarkedWaypoints = 10;

    private readonly MissionIndex _index;
    private readonly MissionNames _names;
    private readonly SelectionState _selection;
    private readonly PointMover _mover;
    private readonly RouteEditor _editor;
    private readonly RoutePlacing _placing;
    private readonly OrderEditor _orders;
    private readonly PanelLinks _links;
    private readonly PointSharers _sharers;
    /// <summary>
    /// Called with the route's guid when the editor reports it as shared.
    /// </summary>
    private readonly Action<short> _tableLine;
    /// <summary>
    /// One PointFields instance serves every waypoint; Draw keys it by the (route guid, waypoint
    /// index) pair.
    /// </summary>
    private readonly PointFields _point = new();

    public RouteView(MissionIndex index, MissionNames names, SelectionState selection, PointMover mover, RouteEditor editor,
        RoutePlacing placing, OrderEditor orders, PanelLinks links, PointSharers sharers, Action<short> tableLine)
    {
        _index = index; _names = names; _selection = selection; _mover = mover; _editor = editor; _placing = placing;
        _orders = orders; _links = links; _sharers = sharers; _tableLine = tableLine;
    }

    public void Draw(RouteSelection selected)
    {
        var name = _names.Route(selected.Guid);
        EditorText.Wrapped(name.Text);
        if (name.Number != null)
        {
            ImGui.TextDisabled(name.Number);
        }

        // With no placed route there is nothing to list or edit, so only the note and the delete
        // section are drawn before returning.
        var placed = _index.Route(selected.Guid);
        if (placed == null)
        {
            ImGui.Separator();
            EditorText.Note("None of its waypoints references a position the mission has, so it stands nowhere and no group can walk it.");
            DrawDelete(selected.Guid);
            return;
        }

        ImGui.Separator();
        ImGui.Text(placed.Closed ? "Closed: a loop walked for ever" : "Open: walking it to the end completes the order");

        // NamedBy is shown in the second branch only when WalkedBy is empty; otherwise it is still
        // listed below the walk picker.
        if (placed.WalkedBy.Count > 0)
        {
            ImGui.Text("Walked by:");
            foreach (var guid in placed.WalkedBy)
            {
                // The walked and named prefixes keep widget ids distinct if one group shows in
                // both lists.
                ImGui.PushID($"walked{guid}");
                _links.LayoutGroup(guid, 0);
                ImGui.PopID();
            }
        }
        else if (placed.NamedBy.Count > 0)
        {
            ImGui.TextWrapped("Walked by no group: only later order slots reference it, and a group only ever walks its first order's route.");
        }
        else
        {
            ImGui.TextWrapped("No order references it, so no group walks it.");
        }

        DrawWalkWith(placed);

        if (placed.NamedBy.Count > 0)
        {
            ImGui.Text("Referenced in a later order by:");
            foreach (var guid in placed.NamedBy)
            {
                ImGui.PushID($"named{guid}");
                _links.LayoutGroup(guid, 0);
                ImGui.PopID();
            }
        }

        ImGui.Separator();
        DrawWaypoints(placed, selected);
        DrawEdits(placed, selected.Guid, selected.Waypoint);
        DrawMove(placed, selected);
        DrawDelete(selected.Guid);
    }

    /// <summary>
    /// Offers the groups that could walk this route; picking one makes it the route of that group's 1st order.
    /// </summary>
    private void DrawWalkWith(PlannedRoute placed)
    {
        ImGui.SetNextItemWidth(-1);
        if (!EditorText.BeginCombo("##walkWith", "Have a group walk it...", ImGuiComboFlags.None))
        {
            EditorText.Tooltip("It becomes that group's 1st order's route; a group with no position of its own then starts at its start.");
        }
        else
        {
            var offered = false;
            foreach (var group in _index.Groups)
            {
                // Skips groups already walking this route, groups with no orders and groups whose
                // first order is -1.
                if (placed.WalkedBy.Contains(group.Guid) || group.Orders.Count == 0 || group.Orders[0] == -1)
                {
                    continue;
                }
                var slots = _orders.Slots(group.Guid);
                // A group is offered only when its first order slot exists and is slot 0, the slot
                // RequestRoute is asked to change below.
                if (slots == null || slots.Count < 1 || slots[0] is not { Slot: 0 })
                {
                    continue;
                }

                offered = true;
                if (NameText.Selectable(_links.Names.Group(group.Guid), $"walk{group.Guid}", false))
                {
                    _orders.RequestRoute(group.Guid, 0, placed.Guid);
                }
            }

            if (!offered)
            {
                ImGui.TextDisabled("No other group has an order.");
            }

            ImGui.EndCombo();
        }

        // Drawn whether or not the combo is open, so a refused request stays visible after the
        // list closes.
        EditorText.Reason(_orders.Failure);
    }

    private void DrawWaypoints(PlannedRoute placed, RouteSelection selected)
    {
        // For a closed route with 5 stored points this lists 4 waypoints, indices 0 to 3.
        var count = Count(placed);
        ImGui.Text($"Waypoints: {count}");
        for (var index = 0; index < count; index++)
        {
            var leg = MissionText.LegFromPrevious(placed.Points, index);
            // When LegFromPrevious gives null, the label is just the waypoint's name.
            var label = leg != null ? $"{MissionText.Waypoint(index)}: {leg}" : MissionText.Waypoint(index);
            if (ImGui.Selectable($"{label}##wp{index}", selected.Waypoint == index))
            {
                // The with-expression keeps the route guid and changes only the selected waypoint.
                _selection.Current = selected with { Waypoint = index };
            }
        }

        // The cockpit notes below apply only to the mission's player route.
        if (_index.PlayerRoute?.Guid != selected.Guid)
        {
            return;
        }

        EditorText.Note("The cockpit numbers these waypoints the same way: heading for Waypoint 2, the waypoint indicator reads WAYPOINT 2.");
        // Compares the stored point count, so a route of 12 points gets the note naming waypoints
        // 1 to 9.
        if (placed.Points.Count > MarkedWaypoints)
        {
            EditorText.Note($"The heads-down map marks waypoints 1 to {MarkedWaypoints - 1} of the player's route, and none after.");
        }
    }

    private void DrawEdits(PlannedRoute route, short guid, int waypoint)
    {
        ImGui.Separator();

        // A non-null reason means the route cannot be edited, so no edit controls are drawn at
        // all.
        var fixedOut = _editor.WhyFixed(guid);
        if (fixedOut != null)
        {
            EditorText.Reason(fixedOut);
            return;
        }

        if (_editor.Shared(guid))
        {
            _tableLine(guid);
        }

        if (_placing.IsAppendingTo(guid))
        {
            EditorText.Note("Click the ground to place each waypoint, or the route's start to close the loop. Enter finishes; Esc cancels.");
        }

        // Everything up to EndDisabled is greyed out while a placement is in progress; Button adds
        // its own disabled scope inside this one.
        ImGui.BeginDisabled(_placing.Active);
        if (Button("Add waypoints", _placing.WhyNoStart))
        {
            _placing.BeginAppend(guid);
        }
        ImGui.SameLine();
        var closed = route.Closed;
        // The reason and the request both take the state to switch to, the opposite of the current
        // one.
        if (Button(closed ? "Open the loop" : "Close the loop", _editor.WhyNoClose(guid, !closed)))
        {
            _editor.RequestClosed(guid, !closed);
        }

        // A negative waypoint means none is selected, so the insert and remove buttons need one.
        if (waypoint >= 0)
        {
            var label = MissionText.WaypointInSentence(waypoint);
            if (Button("Insert after " + label, _editor.WhyNoInsert(guid, waypoint)))
            {
                _editor.RequestInsert(guid, waypoint);
            }
            ImGui.SameLine();
            if (Button("Remove " + label, _editor.WhyNoRemove(guid, waypoint)))
            {
                _editor.RequestRemove(guid, waypoint);
            }
        }
        else
        {
            EditorText.Note("Select a waypoint to insert one after it or remove it.");
        }
        ImGui.EndDisabled();

        EditorText.Reason(_editor.Failure);
    }

    private void DrawMove(PlannedRoute placed, RouteSelection selected)
    {
        // A negative or out-of-range index draws no position section.
        if (selected.Waypoint < 0 || selected.Waypoint >= Count(placed))
        {
            return;
        }

        // When the mover gives no WaypointTarget, the fields are drawn but not editable and typed
        // values are not committed.
        var target = _mover.TargetOf(selected) as WaypointTarget;
        var point = placed.Points[selected.Waypoint];
        ImGui.Separator();
        ImGui.Text(MissionText.Waypoint(selected.Waypoint) + ", in world units:");
        ImGui.PushID("waypoint");
        var entered = _point.Draw((selected.Guid, selected.Waypoint), point, false, target != null && !_placing.Active);
        ImGui.PopID();
        if (entered is { } typed)
        {
            if (target != null)
            {
                // Only X and Y come from the fields; the third value is passed as 0.
                _mover.Commit(target, point, typed.X, typed.Y, 0);
            }
        }

        // The box warning is shown even when the waypoint cannot be moved.
        PointFields.BoxWarning(_mover.LoadedBox, point);

        if (target is not { } moved)
        {
            return;
        }

        // Other objects on the same spot are listed only for a movable waypoint, as they move with
        // it.
        _sharers.Draw(_mover.SharersOf(moved), "Also on this spot, moving with it:", true);

        // A group with no position of its own stands on the route's start and faces its next waypoint, so moving either of the
        // first two waypoints moves or turns that group.
        if (selected.Waypoint <= 1 && WalkedByAFoot(placed))
        {
            EditorText.Note("A group with no position of its own stands on the start, facing Waypoint 1, so it moves and turns with these two.");
        }
    }

    /// <summary>
    /// Three outcomes: a Delete button when nothing blocks, a fixed reason, or links to the names
    /// and groups that reference the route.
    /// </summary>
    private void DrawDelete(short guid)
    {
        ImGui.Separator();
        var blockers = _editor.BlockersOf(guid);
        if (blockers.None)
        {
            ImGui.BeginDisabled(_placing.Active);
            if (ImGui.Button("Delete"))
            {
                _editor.RequestDelete(guid);
            }
            ImGui.EndDisabled();
            return;
        }

        var refused = blockers.Fixed;
        if (refused != null)
        {
            EditorText.Reason(refused, "Cannot be deleted: ");
            return;
        }

        ImGui.PushID("delete");
        ImGui.TextWrapped("Cannot be deleted while these reference it:");
        _links.References(blockers.Names, blockers.Groups);
        ImGui.PopID();
    }

    /// <summary>
    /// A closed route's last stored point is not counted as a waypoint of its own.
    /// </summary>
    private static int Count(PlannedRoute route) => route.Closed ? route.Points.Count - 1 : route.Points.Count;

    /// <summary>
    /// Returns true only for an enabled click; a non-null reason disables the button and becomes
    /// its tooltip.
    /// </summary>
    private static bool Button(string label, string? reason)
    {
        ImGui.BeginDisabled(reason != null);
        var pressed = ImGui.Button(label);
        ImGui.EndDisabled();
        // AllowWhenDisabled is needed because a disabled item otherwise reports no hover, and the
        // tooltip would never show.
        if (reason != null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
        {
            ImGui.SetTooltip(reason);
        }
        return pressed;
    }

    /// <summary>
    /// True when any walking group takes its position from the first waypoint; a guid the index
    /// cannot find counts as false.
    /// </summary>
    private bool WalkedByAFoot(PlannedRoute placed) => placed.WalkedBy.Any(group => _index.Group(group)?.Setup.PointSource == MissionGroupPointSource.FirstWaypoint);
}

/// <summary>
/// An object the picker can find: its scene object, its local centre and its radius in the render scene.
/// </summary>
internal sealed record Pickable(SceneObject SceneObject, Vector3 LocalCenter, float RadiusRender)
{
    /// <summary>
    /// Where the centre is in the render scene, taken from the object's transform when the record is made.
    /// </summary>
    public Vector3 CenterRender { get; set; } = Vector3.Transform(LocalCenter, MissionScene.TransformOf(SceneObject));
}
