/*
 * Draws the member places of a non-squad group as numbered rows, each with a type toolbox and a
 * name. Draw works out how many rows to show from the formation's place count and from the last
 * place the mission file still holds. It then fills each row from three sources in turn: a planned
 * member at that index, a member reference in the group's record that no planned member fills, or
 * an empty place. The view changes nothing itself: each pick goes out as a request to the deleter,
 * the type editor, the fitter or the placer for the group's kind, and their Failure and WhyNoAdd
 * texts are shown under the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.Platform;
using Brirator.Engine.World;
using ImGuiNET;
using Ms = DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// The group's members, one place each. The first column is the place's
/// number, the second is the member's type, and the member's name follows,
/// linked. A member with a position of its own stands there instead, and
/// the view says so.
/// </summary>
/// <remarks>
/// One empty choice per empty place, through which a unit joins the group
/// at that place.
/// </remarks>
internal sealed class GroupSlotsView
{
    /// <summary>Width of the type toolbox.</summary>
    private const float TypeWidth = 200;

    /// <summary>Width of the place number column.</summary>
    private const float NumberWidth = 24;

    /// <summary>The row numbers of the three roster shapes this view draws.</summary>
    private const int MechRow = 12, FlyerRow = 13, BaseRow = 14;

    /// <summary>
    /// Used only to learn which places are still taken in the file; a taken place need not have a
    /// planned member.
    /// </summary>
    private readonly Ms.MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly PanelLinks _links;
    private readonly UnitTypeCatalog _catalog;
    private readonly BaseFormationTable _formations;
    private readonly RosterTypeEditor _types;
    private readonly MachineFitter _fitter;
    private readonly ObjectDeleter _deleter;
    private readonly StructurePlacer _placer;
    private readonly HercPlacer _hercs;
    private readonly FlyerPlacer _flyers;

    /// <param name="source">The layout's source: which place of a group is still free in the file.</param>
    public GroupSlotsView(Ms.MissionDocument source, MissionIndex index, PanelLinks links,
        UnitTypeCatalog catalog, BaseFormationTable formations, RosterTypeEditor types,
        MachineFitter fitter, ObjectDeleter deleter,
        StructurePlacer placer, HercPlacer hercs, FlyerPlacer flyers)
    {
        _source = source;
        _index = index;
        _links = links;
        _catalog = catalog;
        _formations = formations;
        _types = types;
        _fitter = fitter;
        _deleter = deleter;
        _placer = placer;
        _hercs = hercs;
        _flyers = flyers;
    }

    /// <summary>Does the group take members one place at a time?</summary>
    public static bool Covers(PlannedGroup group) => !group.IsSquad;

    /// <summary>Draws the group's members.</summary>
    public void Draw(PlannedGroup group)
    {
        var places = Places(group);
        // Ends as the highest place index the file still holds, or -1 when all 20 checked places
        // are free.
        var blocked = -1;
        for (var i = 0; i < 20; i++)
        {
            if (!_source.MemberSlotFree(group.Guid, i))
                blocked = i;
        }

        var members = new Dictionary<int, PlannedObject>();
        // Keyed by MemberIndex; TryAdd keeps the first member met when two claim the same place,
        // so the later one is not drawn.
        foreach (var key in group.Members)
        {
            var member = _index.Plan.Object(key);
            if (member != null)
                members.TryAdd(member.MemberIndex, member);
        }

        // The group record's member references, by place index; a place with no planned member but
        // a reference other than -1 here is drawn as unplaced.
        var order = _index.Layout.Entry<Ms.MissionGroup164>(group.Guid)?.Fields.MemberRefs;
        // Shows every place up to the last taken one, plus one more empty place while that stays
        // inside the formation, with at least 1 and at most 20 rows. With 8 places and places 0 to
        // 2 taken, blocked is 2 and 3 < 8 gives 4 rows; with all 8 taken, 8 < 8 fails and it gives
        // 8; with nothing taken it gives 1.
        var rows = Math.Min(20,
            Math.Max(1, blocked + 1 < places ? blocked + 2 : blocked + 1));

        ImGui.TextUnformatted($"Members: {group.Members.Count}");
        EditorText.Tooltip("Each place in the group has its own spot around the group's position, turned with the group's heading. A member with a position of its own stands there instead.");
        ImGui.PushID("slots");
        for (var i = 0; i < rows; i++)
        {
            // Scopes the "##type" combo ID, which repeats on every row.
            ImGui.PushID(i);
            var start = ImGui.GetCursorPosX();
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted($"{i + 1}");
            // Measured from the row's start, so the member column lines up whatever the number's
            // width.
            ImGui.SameLine(start + ScaledImGui.Scaled(NumberWidth));

            // A planned member at this index wins over the record's reference, and the empty
            // choice appears only where neither exists.
            if (members.TryGetValue(i, out var member))
                DrawMember(group, member);
            else if (order != null && i < order.Length && order[i] != -1)
                DrawUnplaced(group, order[i]);
            else
                DrawEmpty(group, i);

            // A base group's rows can reach past its formation's place count; every such row
            // except the first gets this note.
            if (group.Kind == MissionUnitKind.Base && i > 0 && i >= places)
                EditorText.Note(places <= 1
                    ? "Stands on the group's position: its formation has one place."
                    : $"Stands on the group's position: its formation has {places} places.");
            ImGui.PopID();
        }
        ImGui.PopID();

        // Some row is not a placed member, so the group-wide reason for not adding is shown once
        // here; DrawEmpty leaves it out of each row.
        if (rows > members.Count)
            EditorText.Reason(WhyNoAdd(group), "");
        // HERC groups change type through the fitter, all others through the type editor, as in
        // DrawMember.
        EditorText.Reason(group.Kind == MissionUnitKind.Mech
            ? _fitter.Failure : _types.Failure, "Not changed: ");
        EditorText.Reason(group.Kind switch
        {
            MissionUnitKind.Mech => _hercs.Failure,
            MissionUnitKind.Flyer => _flyers.Failure,
            _ => _placer.Failure,
        }, "Not added: ");
    }

    /// <summary>The places the group's formation gives, however many there are.</summary>
    private int Places(PlannedGroup group) => group.Kind switch
    {
        MissionUnitKind.Mech => 8,
        MissionUnitKind.Flyer => 4,
        _ => _formations.SlotCount(group.Setup.FormationId),
    };

    /// <summary>Why an empty choice cannot give the group another member.</summary>
    private string WhyNoAdd(PlannedGroup group) => group.Kind switch
    {
        MissionUnitKind.Mech => _hercs.WhyNoAdd,
        MissionUnitKind.Flyer => _flyers.WhyNoAdd,
        _ => _placer.WhyNoAdd,
    };

    /// <summary>Draws the member in one place: its type as a toolbox and its name as a link.</summary>
    private void DrawMember(PlannedGroup group, PlannedObject member)
    {
        var key = member.Key;
        // Null when the member is not in the scene; then its delete entry is disabled and its name
        // is plain text instead of a link.
        var placed = _index.ObjectOf(key);
        // Only a scene BaseObject whose type is a vehicle counts; KindOf uses this with the
        // group's kind to pick which type list is offered.
        var vehicle = placed?.Object is BaseObject placedObject && placedObject.Type.IsVehicle;
        var kind = UnitTypeCatalog.KindOf(group.Kind, vehicle);

        // HERC members go through the fitter, every other row through the type editor.
        var mech = key.Row == GroupSlotsView.MechRow;
        // A non-null reason disables the whole toolbox and is also shown under the name.
        var why = mech ? _fitter.WhyFixed(key.Guid) : _types.WhyFixed(key.Row, key.Guid);
        var linked = mech ? _fitter.PickedTemplate(key.Guid) : _types.PickedTemplate(key.Row, key.Guid);
        // Only a hover note: type picks stay enabled when a random table chooses the type.
        var typeNote = linked != null
            ? "Its type is picked by a random table: change it in its own view."
            : null;
        var blockers = placed != null ? _deleter.BlockersOf(placed) : null;
        // The delete entry is enabled only when the member is in the scene and nothing blocks its
        // deletion; a fixed reason from the deleter outranks the generic one.
        var emptyWhy = blockers == null ? "It is not in the scene."
            : !blockers.None
                ? blockers.Fixed ?? "The mission references or needs it; its own view says what."
                : null;
        // Warns when the deleter lists this group among those removed along with the member.
        var emptyNote = blockers != null && blockers.RemovedGroups.Any(removed => removed.Item1 == group.Guid)
            ? "It is the group's last member, so the group is deleted with it."
            : null;

        ImGui.SetNextItemWidth(ScaledImGui.Scaled(TypeWidth));
        ImGui.BeginDisabled(why != null);
        if (EditorText.BeginCombo("##type", _catalog.NameOf(kind, member.TypeIndex), ImGuiComboFlags.None))
        {
            if (Entry("Empty: delete it", false, emptyWhy, emptyNote) && placed != null)
                _deleter.Request(placed);
            ImGui.Separator();
            foreach (var typeIndex in _catalog.Of(kind, group.Side))
            {
                // Picking the current type again sends no request.
                if (Entry(_catalog.NameOf(kind, typeIndex), typeIndex == member.TypeIndex, null, typeNote) &&
                    typeIndex != member.TypeIndex)
                {
                    if (mech)
                        _fitter.RequestChassis(key.Guid, typeIndex);
                    else
                        _types.RequestType(key.Row, key.Guid, typeIndex);
                }
            }
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();

        ImGui.SameLine();
        if (placed != null)
            _links.Link(new RecordName(_links.Names.MemberName(key)), new ObjectSelection(key.Row, key.Guid));
        else
            NameText.Draw(new RecordName(_links.Names.MemberName(key)));
        EditorText.Reason(why);

        // Checked against the layout record's own position reference, whatever the scene shows.
        if (OwnPoint(key))
            EditorText.Note("Stands at its own position, not on this place's spot.");
    }

    /// <summary>A member the order references but that the group does not place.</summary>
    private void DrawUnplaced(PlannedGroup group, short guid)
    {
        // The reference carries only a guid; the row comes from the group's kind.
        var key = new ObjectKey(Row(group), guid);
        var member = _index.Plan.Object(key);

        ImGui.SetNextItemWidth(ScaledImGui.Scaled(TypeWidth));
        // The toolbox is only a label here: it is disabled and opens with no entries.
        ImGui.BeginDisabled();
        if (EditorText.BeginCombo("##type", member != null ? _links.Names.TypeName(key) : "Missing", ImGuiComboFlags.None))
            ImGui.EndCombo();
        ImGui.EndDisabled();

        if (member != null)
        {
            ImGui.SameLine();
            _links.Object(key);
            // A member found under another group is placed by that group; one under this group
            // simply has no scene object.
            EditorText.Note(member.Group == group.Guid
                ? "It is not in the scene."
                : "An earlier group also references it, and places it.");
            return;
        }

        var why = group.Kind switch
        {
            MissionUnitKind.Mech => "References a HERC the mission does not have.",
            MissionUnitKind.Flyer => "References a flyer the mission does not have.",
            _ => "References a structure the mission does not have.",
        };
        EditorText.Note(why);
    }

    /// <summary>An empty place, with every unit that fits it <b>here</b> as a choice.</summary>
    private void DrawEmpty(PlannedGroup group, int slot)
    {
        // One reason per kind; when set it disables the whole toolbox of this place.
        var why = group.Kind switch
        {
            MissionUnitKind.Mech => _hercs.WhyNotFillSlot(group.Guid, slot),
            MissionUnitKind.Flyer => _flyers.WhyNotFillSlot(group.Guid, slot),
            _ => _placer.WhyNotFillSlot(group.Guid, slot),
        };

        ImGui.SetNextItemWidth(ScaledImGui.Scaled(TypeWidth));
        ImGui.BeginDisabled(why != null);
        if (EditorText.BeginCombo("##type", "Empty", ImGuiComboFlags.None))
        {
            switch (group.Kind)
            {
                case MissionUnitKind.Mech:
                    // HERC choices are filtered by the group's side; the flyer, structure and
                    // vehicle lists are not.
                    foreach (var typeIndex in _catalog.Of(ToolboxKind.Herc, group.Side))
                    {
                        if (Entry(_catalog.NameOf(ToolboxKind.Herc, typeIndex), false, null))
                            _hercs.RequestJoin(group.Guid, slot, typeIndex);
                    }
                    break;
                case MissionUnitKind.Flyer:
                    foreach (var typeIndex in _catalog.Of(ToolboxKind.Flyer))
                    {
                        var kind = ToolboxKind.Flyer;
                        if (Entry(_catalog.NameOf(kind, typeIndex), false, null))
                            _flyers.RequestJoin(group.Guid, slot, typeIndex);
                    }
                    break;
                default: DrawStructureChoices(group, slot); break;
            }
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();

        // The group-wide reason is already shown once under the list by Draw, so only a reason
        // particular to this place is repeated here.
        if (why != WhyNoAdd(group))
            EditorText.Reason(why);
    }

    /// <summary>Both unit shapes that fit an empty place of a base group's formation.</summary>
    private void DrawStructureChoices(PlannedGroup group, int slot)
    {
        ImGui.TextDisabled("Structures");
        // Structures are offered with no per-type check; only vehicles are tested against this
        // place, each disabled with its own reason.
        foreach (var typeIndex in _catalog.Of(ToolboxKind.Structure))
        {
            if (Entry(_catalog.NameOf(ToolboxKind.Structure, typeIndex), false, null))
                _placer.RequestJoin(group.Guid, slot, typeIndex);
        }

        ImGui.Separator();
        ImGui.TextDisabled("Ground vehicles");
        foreach (var typeIndex in _catalog.Of(ToolboxKind.Vehicle))
        {
            var why = _placer.WhyNotJoinSlot(group.Guid, slot, typeIndex);
            if (Entry(_catalog.NameOf(ToolboxKind.Vehicle, typeIndex), false, why))
                _placer.RequestJoin(group.Guid, slot, typeIndex);
        }
    }

    /// <summary>One entry of the place's toolbox, disabled with its reason while it does not fit.</summary>
    private static bool Entry(string label, bool selected, string why, string hover = null)
    {
        // The return also requires why to be null, so a disabled entry never counts as picked.
        var clicked = ImGui.Selectable(label, selected, why != null ? ImGuiSelectableFlags.Disabled : ImGuiSelectableFlags.None);
        // The reason outranks the hover note; AllowWhenDisabled lets a disabled entry still show
        // why.
        var tip = why ?? hover;
        if (tip != null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
            ImGui.SetTooltip(tip);
        return clicked && why == null;
    }

    /// <summary>The unit shape a group's members are.</summary>
    private static int Row(PlannedGroup group) => group.Kind switch
    {
        MissionUnitKind.Mech => GroupSlotsView.MechRow,
        MissionUnitKind.Flyer => GroupSlotsView.FlyerRow,
        _ => GroupSlotsView.BaseRow,
    };

    /// <summary>Whether a member has a position of its own, other than the reference it carries.</summary>
    private bool OwnPoint(ObjectKey key)
    {
        // Each roster shape keeps its own PositionRef; any other record, or no record, counts as
        // -1.
        var fields = _index.Layout.Entry(key.Row, key.Guid)?.Fields;
        var position = fields switch
        {
            Ms.MechRosterEntry144 herc => herc.PositionRef,
            Ms.FlyerRosterEntry102 flyer => flyer.PositionRef,
            Ms.BaseRosterEntry62 structure => structure.PositionRef,
            _ => (short)-1,
        };
        // A reference to a map point record that is not in the layout also counts as no own
        // position.
        return position != -1 && _index.Layout.Entry<Ms.MapPoint22>(position) != null;
    }
}
