/*
 * Draws the panel for one selected deployment group, top to bottom: name, presence and team, how
 * it deploys, where it starts and how it may be moved, its heading, formation and base pad, its
 * members, campaign variable writes, related objectives, orders, deletion and an Advanced section.
 * Draw looks the group up in the MissionIndex on each call and hands each part to its own editor
 * or view. The panel only requests changes from those editors and shows their why and Failure
 * texts. Non-squad groups get the per-place GroupSlotsView, squads a plain list of member links.
 */
using System;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using ImGuiNET;
using Ms = DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// A selected deployment group: where it is, how it arrives and which
/// orders it has, linked to their own views, plus its own drags and the
/// records advanced editing reaches for it.
/// </summary>
internal sealed class GroupView
{
    private readonly MissionIndex _index;
    private readonly PanelLinks _links;
    private readonly PointMover _mover;
    private readonly TeamField _team;
    private readonly SquadMachinePanel _machine;
    private readonly PresentWhenView _presentWhen;
    private readonly PresenceEditor _presence;
    private readonly ActionEditor _actions;
    private readonly RelatedObjectives _objectives;
    private readonly OrderSlotsView _orders;
    private readonly PointSharers _sharers;
    private readonly HeadingField _heading;
    private readonly FormationField _formation;
    private readonly GroupSlotsView _slots;
    private readonly BasePadEditor _pads;
    private readonly GroupDeleter _deleter;
    private readonly PointFields _point = new();

    public GroupView(MissionIndex index, PanelLinks links, PointMover mover,
        TeamField team, SquadMachinePanel machine, PresentWhenView presentWhen,
        PresenceEditor presence, ActionEditor actions, RelatedObjectives objectives, OrderSlotsView orders,
        PointSharers sharers, HeadingField heading, FormationField formation, GroupSlotsView slots,
        BasePadEditor pads, GroupDeleter deleter)
    {
        _index = index;
        _links = links;
        _mover = mover;
        _team = team;
        _machine = machine;
        _presentWhen = presentWhen;
        _presence = presence;
        _actions = actions;
        _objectives = objectives;
        _orders = orders;
        _sharers = sharers;
        _heading = heading;
        _formation = formation;
        _slots = slots;
        _pads = pads;
        _deleter = deleter;
    }

    /// <summary>Draws the group with this <paramref name="guid"/>.</summary>
    public void Draw(short guid)
    {
        // An unknown guid draws nothing.
        var group = _index.Group(guid);
        if (group == null)
            return;

        var name = _links.Names.Group(guid);
        EditorText.Wrapped(name.Text);
        if (name.Number is { } number)
            ImGui.TextDisabled(number);

        _presentWhen.Draw(_presence.GroupTarget(guid));

        _team.Draw(guid, false);
        // Only squads get the machine panel.
        if (group.IsSquad)
            _machine.DrawSquad();
        ImGui.Separator();

        DrawDeployment(group);
        ImGui.Separator();

        DrawSetup(group);
        ImGui.Separator();

        // Non-squad groups get one row per place; squads just list their members as links.
        if (GroupSlotsView.Covers(group))
            _slots.Draw(group);
        else
        {
            ImGui.Text($"Members: {group.Members.Count}");
            foreach (var member in group.Members)
            {
                // Row and guid together keep the IDs of member links apart.
                ImGui.PushID($"member{member.Row}.{member.Guid}");
                _links.Object(member);
                ImGui.PopID();
            }
        }

        // Read-only, and shown only when the layout has the group's record.
        if (_index.Layout.Entry<Ms.MissionGroup164>(guid)?.Fields is { } setup)
            CampaignVariableWrites.DrawReadOnly("When every member is destroyed or immobilized, sets campaign variables",
                WriteLayer.OutOfAction, CampaignVariableWrites.Interleaved(setup.OutOfActionReport));

        _objectives.Draw(_index.ObjectivesAbout(guid), new GroupSelection(guid));

        _orders.Draw(guid);

        DeleteControls(group);

        DrawAdvanced(group);
    }

    private void DeleteControls(PlannedGroup group)
    {
        ImGui.Separator();
        var blockers = _deleter.BlockersOf(group.Guid);
        // A fixed reason hides every delete control; it returns before the ID push below, so no
        // PopID is owed.
        if (blockers.Fixed is { } why)
        {
            EditorText.Reason(why, "Cannot be deleted: ");
            return;
        }

        ImGui.PushID("delete");
        // None means nothing references the group or a member going with it, so the button is
        // offered; otherwise each blocker is listed instead.
        if (blockers.None)
        {
            if (ImGui.Button("Delete group"))
                _deleter.Request(group.Guid);
            var going = blockers.Going.Count;
            // With 3 going members this reads "Deletes the group and its 3 members."; a base group
            // that paints the ground adds the pad sentence.
            EditorText.Tooltip((going switch
            {
                0 => "Deletes the group, which has no members.",
                1 => "Deletes the group and its one member.",
                _ => $"Deletes the group and its {going} members.",
            }) + (group.Setup.PaintsGround && group.Kind == MissionUnitKind.Base
                ? " Its base pad goes with it." : ""));
            // Kept members are placed by another group as well, so deleting this group leaves
            // them.
            if (blockers.Kept.Count > 0)
            {
                EditorText.Wrapped("Stays, as another group also places it:");
                foreach (var kept in blockers.Kept)
                {
                    ImGui.PushID($"kept{kept.Guid}");
                    _links.Object(kept);
                    ImGui.PopID();
                }
            }
            EditorText.Reason(_deleter.Failure, "Not deleted: ");
            // This branch pops the delete ID itself because it returns early.
            ImGui.PopID();
            return;
        }

        EditorText.Wrapped("Cannot be deleted while these reference or need it:");
        _links.References(blockers.Group);
        foreach (var (member, names, references) in blockers.Members)
        {
            ImGui.PushID($"member{member.Guid}");
            ImGui.Spacing();
            // AfterRoom is given the same text that After draws next, so the two strings must be
            // changed together.
            _links.Object(member, EditorText.AfterRoom(", a member going with it, is referenced by:"));
            EditorText.After(", a member going with it, is referenced by:");
            _links.References(names, null, references);
            ImGui.PopID();
        }
        ImGui.PopID();
    }

    private void DrawDeployment(PlannedGroup group)
    {
        // Only a waiting group has a deployment trigger; otherwise -1 stands for none.
        var trigger = group.Waiting ? group.DeploymentAction : (short)-1;
        // A squad without a trigger gets no chooser; every other group does, so a trigger can be
        // added.
        if (group.IsSquad && trigger == -1)
        {
            ImGui.TextUnformatted("In the mission from the start.");
            return;
        }

        var why = _actions.WhyNoDeployment(group.Guid);
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted("Waits on:");
        ImGui.SameLine();
        ImGui.SetNextItemWidth(-1);
        ImGui.BeginDisabled(why != null);
        // Null while nothing new is picked.
        if (ActionChoice.Draw("##deployment", trigger, _index, _links.Names,
                true) is { } chosen)
            _actions.RequestDeployment(group.Guid, chosen);
        ImGui.EndDisabled();
        if (trigger != -1)
            _links.Trigger(trigger);

        // Off-scene wording wins over the trigger wording, whether or not a trigger is set.
        if (group.OffScene)
            EditorText.Note(MissionText.OffScene(group.ArrivalVerb, false));
        else if (trigger != -1)
            EditorText.Wrapped("Not in the mission until that trigger activates; then it arrives " +
                               MissionText.Arrival(group.ArrivalVerb) + ".");
        else
            ImGui.TextUnformatted("In the mission from the start.");
        EditorText.Reason(why);
        EditorText.Reason(_actions.Failure);
    }

    private void DrawSetup(PlannedGroup group)
    {
        var setup = group.Setup;

        // An off-scene group gets no start point, point fields or move controls.
        if (!group.OffScene)
            DrawStart(group);

        var routeRef = FirstRoute(group);
        // Only a first-order route with at least two waypoints counts, and the heading field is
        // told whether there is one.
        var turnsARoute = routeRef is { } route && _index.Layout.Entry<WaypointGroup>(route) is
        {
            Fields.Waypoints.Length: >= 2
        };
        _heading.DrawGroup(group.Guid, setup.Heading, turnsARoute);

        if (group.Pad is { } laidPad)
            EditorText.Note("The base pad does not turn with the group: any heading but 0 " +
                            "moves its structures off the pad.");

        _formation.Draw(group);
        DrawBasePad(group);
    }

    private void DrawStart(PlannedGroup group)
    {
        var setup = group.Setup;

        switch (setup.PointSource)
        {
            case MissionGroupPointSource.OwnPosition:
                ImGui.AlignTextToFramePadding();
                ImGui.TextUnformatted("Starts at: its own position");
                if (_mover.CanReturnToRoute(group.Guid))
                {
                    ImGui.SameLine();
                    if (ImGui.Button("Start at its route"))
                        _mover.ReturnToRoute(group.Guid);
                    EditorText.Tooltip("Drops its own position, so it starts at the start of " +
                                       "its route again.");
                    EditorText.Reason(_mover.Failure);
                }
                break;
            case MissionGroupPointSource.RouteStart:
                ImGui.TextUnformatted("Starts at: the start of its route");
                if (FirstRoute(group) is { } source && _index.Route(source) != null)
                    _links.LayoutRoute(source);
                break;
            default:
                EditorText.Wrapped("Starts at: no position of its own and no route; " +
                                   "give it one or the other.");
                EditorText.Note("The editor shows it at the map's corner (0, 0); where it starts " +
                                "in play is not known.");
                break;
        }

        var target = new GroupTarget(group.Guid);
        // Live position and height warnings apply only while the group can be moved; a fixed group
        // shows the point written in its setup.
        var warnHeight = _mover.WhyFixedGroup(group.Guid) == null;
        var shown = warnHeight ? _mover.PositionOf(target) : setup.AuthoredPoint;

        ImGui.PushID("point");
        var edit = _point.Draw(target, shown,
            warnHeight && _mover.HasOwnHeight(target), warnHeight);
        ImGui.PopID();
        // Commit gets the point that was shown together with the new coordinates.
        if (edit != null)
            _mover.Commit(target, shown, edit.Value.X, edit.Value.Y, edit.Value.Z);

        // Only for a group the mover says stands on a point.
        if (_mover.StandsOnPoint(group.Guid))
            PointFields.BoxWarning(_mover.LoadedBox, _mover.PositionOf(target));

        DrawMove(group, target);
    }

    private void DrawMove(PlannedGroup group, GroupTarget target)
    {
        // A group that cannot move shows only the reason, with no sharer or carried lists.
        if (_mover.WhyFixedGroup(group.Guid) is { } why)
        {
            EditorText.Reason(why);
            return;
        }

        // With no point source nothing shares its spot yet, and a drag gives it one.
        if (group.Setup.PointSource == MissionGroupPointSource.None)
            EditorText.Note("Dragging gives it a position of its own.");
        else
            _sharers.Draw(_mover.SharersOf(target), "Also on this spot, moving with it:",
                true);

        // Members with their own positions follow only on Ctrl+drag, so their sharers are listed
        // apart from the group's own.
        var carried = _mover.CarriedMembers(group.Guid);
        if (carried.Count > 0)
        {
            EditorText.Note(carried.Count == 1
                ? "Ctrl+drag also moves its structure that has a position of its own."
                : $"Ctrl+drag also moves its {carried.Count} structures that have positions of their own.");
            _sharers.Draw(_mover.CarriedSharersOf(group.Guid),
                "Also on their spots, moving with them on Ctrl+drag:", false);
        }
    }

    private void DrawBasePad(PlannedGroup group)
    {
        var pads = group.Setup.PaintsGround;
        // Only non-squad base groups can lay a pad.
        if (group.Kind != MissionUnitKind.Base || group.IsSquad)
            return;
        var why = _pads.WhyFixed(group.Guid);
        // Edited on a copy, and requested only on a real change.
        var toggle = pads;

        ImGui.BeginDisabled(why != null);
        if (ImGui.Checkbox("Lays a base pad", ref toggle) && toggle != pads)
            _pads.Request(group.Guid, toggle);
        ImGui.EndDisabled();
        EditorText.Tooltip("A concrete pad painted over the ground tile under the group, " +
                           "with the ground under it levelled; its structures stand at a fixed " +
                           "spot in that tile.");

        // The blocking reason wins; otherwise a laid pad gives its tile size, and a pad wanted but
        // not laid means the group has no structure yet.
        if (why is not null)
            EditorText.Reason(why);
        else if (pads && group.Pad is { } pad)
        {
            EditorText.Wrapped("It lays its concrete pad on the ground tile under it, " +
                               MissionText.Metres(pad.Layout.TileSize) + " square.");
            EditorText.Note("Its structures stand at a fixed spot in that tile, so a move within " +
                            "the tile changes nothing and a move into the next one jumps a whole " +
                            "tile. The ground under the pad is levelled.");
        }
        else if (pads)
            EditorText.Note("It lays none while the group has no structure.");
        EditorText.Reason(_pads.Failure, "Not changed: ");
    }

    /// <summary>
    /// The group's own route record, shown read-only under the advanced header.
    /// </summary>
    private void DrawAdvanced(PlannedGroup group)
    {
        if (!ImGui.CollapsingHeader("Advanced"))
            return;

        ImGui.PushID("advanced");
        // -1 when the group record is missing or has no route; a reference to a missing waypoint
        // group also shows "none".
        var ownRoute = _index.Layout.Entry<MissionGroup164>(group.Guid)?.Fields.RouteRef ?? -1;
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted("Own route:");
        ImGui.SameLine();
        if (ownRoute != -1 && _index.Layout.Entry<WaypointGroup>(ownRoute) != null)
            _links.LayoutRoute(ownRoute);
        else
            ImGui.TextUnformatted("none");

        EditorText.Note("Not editable yet. The group walks its first order's route; what " +
                        "reads this one in play is not known.");
        ImGui.PopID();
    }

    /// <summary>The route the group's first order walks, if it has one.</summary>
    private short? FirstRoute(PlannedGroup group)
    {
        // Needs a first order, a reference other than -1, its record in the layout and a route on
        // it; any gap gives null, which DrawSetup treats as no route to turn along and DrawStart
        // as nothing to link.
        if (group.Orders.Count > 0 && group.Orders[0] != -1 &&
            _index.Layout.Entry<MissionOrder22>(group.Orders[0])?.Fields is { } first &&
            first.RouteRef != -1)
            return first.RouteRef;
        return null;
    }
}
