/*
 * Draws a group's order list each frame with ImGui and turns every click into a request on the
 * order editor; the orders themselves are only read here. Draw shows the heading, squad target
 * handling, then walks the editor's slots and hands each to DrawSlot, which lays out the reorder
 * and remove buttons, the verb, route, target and ending fields, and the presence expression. One
 * lock flag from the editor disables every control at once, while single options are disabled with
 * the editor's WhyNo reason as their tooltip.
 */
using System;
using System.Linq;
using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Platform;
using Brirator.Engine.World;
using ImGuiNET;
using static Brirator.Engine.Editor.NameText;

namespace Brirator.Engine.Editor;

/// <summary>
/// The editable list under "Orders:" in a group's panel: its numbered slots, each with its verb,
/// its route, its target and its trigger, and the buttons that edit that list (add, move, remove).
/// Every change goes through the editor; here the list is only shown.
/// </summary>
internal sealed class OrderSlotsView
{
    /// <summary>
    /// Subject kind marking an order with no target; DrawTarget only offers it for verbs that do
    /// not need a subject.
    /// </summary>
    private const short NoSubject = -1;
    private const short GroupSubject = 0;
    private const short HercSubject = 1;
    private const short StructureSubject = 3;

    private const short NoRoute = -1;
    private const short NoGroup = -1;
    private const short NoTrigger = -1;

    private const short Defend = 0;
    private const short Ram = 1;
    private const short Sleep = 4;
    /// <summary>
    /// The verb combo lists codes 0 through this value inclusive, so seven entries.
    /// </summary>
    private const short LastVerb = 6;

    /// <summary>
    /// Layout row whose entries are listed under "Hercs" and keyed with this row for names and
    /// links.
    /// </summary>
    private const int MechRow = 12;
    /// <summary>
    /// Layout row whose entries are listed under "Structures and ground vehicles".
    /// </summary>
    private const int BaseRow = 14;

    private readonly MissionIndex _index;
    private readonly OrderEditor _editor;
    private readonly PanelLinks _links;

    // The expression each slot sits under.
    private readonly PresentWhenView _presentWhen;
    /// <summary>
    /// Gives the presence target of each slot, which the expression view above draws.
    /// </summary>
    private readonly PresenceEditor _presence;

    private readonly SquadTargetHandlingField _targetHandling;

    public OrderSlotsView(MissionIndex index, OrderEditor editor, PanelLinks links, PresentWhenView presentWhen, PresenceEditor presence, SquadTargetHandlingField targetHandling)
    {
        _index = index;
        _editor = editor;
        _links = links;
        _presentWhen = presentWhen;
        _presence = presence;
        _targetHandling = targetHandling;
    }

    /// <summary>
    /// Read through the links so this view and the links share one name index.
    /// </summary>
    private MissionNames Names => _links.Names;

    /// <summary>Draws the slots of a group, and the button that adds one.</summary>
    public void Draw(short guid)
    {
        ImGui.Separator();
        ImGui.TextUnformatted("Orders:");

        var group = _index.Group(guid);
        // The property pattern also skips a guid the index no longer holds, so no squad field is
        // drawn for it.
        if (group is { IsSquad: true })
        {
            _targetHandling.Draw();
        }

        // Computed once and passed to every slot, so a fixed group disables all its slots the same
        // way.
        var locked = _editor.WhyFixed(guid) != null;
        var slots = _editor.Slots(guid);
        if (slots.Count == 0)
        {
            EditorText.Note("None.");
        }

        foreach (var slot in slots)
        {
            // Every slot draws the same labels ("Up", "##verb"), so the slot number keeps their
            // ImGui IDs apart.
            ImGui.PushID($"order{slot.Slot}");
            // The last entry's slot number disables Down and tells the ending field which slot has
            // no next order.
            DrawSlot(guid, slot, slots[^1].Slot, locked);
            ImGui.PopID();
        }

        ImGui.Spacing();
        if (Button("Add an order", _editor.WhyNoAdd(guid)))
        {
            _editor.RequestAdd(guid);
        }

        if (slots.Count > 1)
        {
            EditorText.Note("The group works through its orders in turn, and stays on the last.");
        }

        // Drawn after the list so a refused request shows below the button that caused it.
        EditorText.Reason(_editor.Failure);
    }

    /// <summary>Draws one slot: its heading, its reorder and remove buttons, and its four fields.</summary>
    private void DrawSlot(short guid, EditableOrder slot, int last, bool locked)
    {
        var order = slot.Order;

        ImGui.Spacing();

        ImGui.AlignTextToFramePadding();
        // Slots are counted from zero, so slot 0 is shown as the ordinal of 1.
        ImGui.TextUnformatted(MissionText.Ordinal(slot.Slot + 1) + " order");

        ImGui.SameLine();

        // On the first slot no move reason is asked for, since there is no slot -1; the outer
        // disable covers the button instead.
        ImGui.BeginDisabled(slot.Slot == 0 || locked);
        if (SmallButton("Up", slot.Slot == 0 ? null : _editor.WhyNoMove(guid, slot.Slot, slot.Slot - 1)))
        {
            _editor.RequestMove(guid, slot.Slot, slot.Slot - 1);
        }

        ImGui.EndDisabled();

        ImGui.SameLine();

        // Same guard for Down on the last slot, which has no slot after it.
        ImGui.BeginDisabled(slot.Slot == last || locked);
        if (SmallButton("Down", slot.Slot == last ? null : _editor.WhyNoMove(guid, slot.Slot, slot.Slot + 1)))
        {
            _editor.RequestMove(guid, slot.Slot, slot.Slot + 1);
        }

        ImGui.EndDisabled();

        ImGui.SameLine();

        // While locked the per-slot reason is not asked for, so the tooltip does not give a reason
        // the lock already overrides.
        var why = locked ? null : _editor.WhyNoRemove(guid, slot.Slot);
        ImGui.BeginDisabled(locked);
        if (SmallButton("Remove", why))
        {
            _editor.RequestRemove(guid, slot.Slot);
        }

        ImGui.EndDisabled();

        ImGui.Indent();

        // An order with no subject kind gets an extra tooltip line about choosing a target.
        DrawVerb(guid, slot.Slot, order.Verb, order.SubjectKind == NoSubject, locked);
        DrawRoute(guid, slot.Slot, order.RouteRef, locked);
        DrawTarget(guid, slot.Slot, order.Verb, order.SubjectKind, order.SubjectRef, locked);
        // Only slots before the last have a next order, which the ending note depends on.
        DrawEnding(guid, slot.Slot, order.Verb, order.ActionRef, slot.Slot != last, locked);

        _presentWhen.Draw(_presence.OrderTarget(guid, slot.Slot));

        ImGui.Unindent();
    }

    /// <summary>
    /// What the verb makes the group do.
    /// </summary>
    private void DrawVerb(short group, int slot, short verb, bool noSubject, bool locked)
    {
        var convoy = _editor.IsConvoy(group);
        // The cast gives the conditional a delegate type; convoys get their own verb notes.
        var note = convoy ? (Func<short, string?>)MissionText.ConvoyOrderVerbNote : MissionText.OrderVerbNote;
        Label("Does");
        ImGui.BeginDisabled(locked);
        var open = EditorText.BeginCombo("##verb", MissionText.OrderVerb(verb));

        // The tooltip shows only while the combo is closed, so it does not cover the list.
        if (!open)
        {
            EditorText.Tooltip(noSubject
                ? note(verb) + Environment.NewLine + Environment.NewLine +
                  "Search and destroy, Ram and Follow need a target: choosing one gives the order the player's squad."
                : note(verb));
        }

        if (open)
        {
            for (short candidate = 0; candidate <= LastVerb; candidate++)
            {
                // The current verb is never checked, so it always stays selectable even if the
                // editor would refuse it now.
                var reason = candidate == verb ? null : _editor.WhyNoVerb(group, candidate);
                var flags = reason != null ? ImGuiSelectableFlags.Disabled : ImGuiSelectableFlags.None;
                // Picking the verb already set sends no request.
                if (ImGui.Selectable(MissionText.OrderVerb(candidate), candidate == verb, flags) && candidate != verb)
                {
                    _editor.RequestVerb(group, slot, candidate);
                }

                // AllowWhenDisabled lets a refused verb still show why it is refused.
                if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
                {
                    ImGui.SetTooltip(reason ?? note(candidate));
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        if (convoy)
        {
            EditorText.Note(
                "Ground vehicles always drive a route; the selected order only affects when the order counts as done.");
        }
    }

    /// <summary>
    /// Which waypoint group the group walks, or none. Only the first order's route moves the
    /// group, which the panel says.
    /// </summary>
    private void DrawRoute(short group, int slot, short route, bool locked)
    {
        // Only later slots look up the objectives that read them; the first slot's route moves the
        // group, so it needs no readers.
        var readers = slot > 0 ? _index.ObjectivesReadingOrder(group, slot) : Array.Empty<LayoutObjective>();
        // A later slot that no objective reads has its route combo disabled, since its route would
        // do nothing.
        var unused = slot > 0 && readers.Count == 0;

        Label("Route");
        // This reason only gates choosing "None"; every listed route stays selectable.
        var why = locked ? null : _editor.WhyNoRouteNone(group, slot);
        ImGui.BeginDisabled(locked || unused);

        var selected = route != NoRoute ? Names.Route(route) : new RecordName("None");
        if (BeginCombo("##route", selected))
        {
            var noneFlags = why != null ? ImGuiSelectableFlags.Disabled : ImGuiSelectableFlags.None;
            if (ImGui.Selectable("None", route == NoRoute, noneFlags) &&
                route != NoRoute)
            {
                _editor.RequestRoute(group, slot, NoRoute);
            }

            foreach (var entry in _index.Layout.Entries<WaypointGroup>())
            {
                if (Selectable(Names.Route(entry.Guid), $"route{entry.Guid}", entry.Guid == route) &&
                    entry.Guid != route)
                {
                    _editor.RequestRoute(group, slot, entry.Guid);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        // The route link is drawn only when the route still exists in the index.
        if (route != NoRoute && _index.Route(route) != null)
        {
            _links.LayoutRoute(route);
        }

        if (slot > 0)
        {
            EditorText.Note("No effect on movement: a group only walks its first order's route.");
            foreach (var reader in readers)
            {
                ImGui.PushID($"reader{reader.Index}");
                ImGui.TextUnformatted("Read by");
                ImGui.SameLine();
                _links.Objective(reader.Index);
                ImGui.PopID();
            }
        }
        else
        {
            var planned = _index.Group(group);
            // For a group whose number is 0 this note replaces the reason for keeping a route.
            if (planned is { Number: 0 })
            {
                EditorText.Note("The player's route.");
            }
            else if (why != null)
            {
                EditorText.Reason(why);
            }
        }
    }

    /// <summary>
    /// Who or what the verb works on.
    /// </summary>
    private void DrawTarget(short group, int slot, short verb, short kind, short subject, bool locked)
    {
        Label("Target");
        ImGui.BeginDisabled(locked);
        var open = BeginCombo("##target", Names.Subject(kind, subject));
        if (!open)
        {
            var planned = _index.Group(group);
            if (planned != null)
            {
                EditorText.Tooltip(MissionText.OrderTargetNote(verb,
                    planned.Kind == MissionUnitKind.Vehicle, _editor.IsConvoy(group), planned.IsSquad));
            }
        }

        if (open)
        {
            // Verbs that need a subject get no "None" entry, so a target cannot be cleared from
            // them here.
            if (!GroupOrders.NeedsSubject(verb))
            {
                if (ImGui.Selectable("None", kind == NoSubject) && kind != NoSubject)
                {
                    _editor.RequestSubject(group, slot, NoSubject, NoGroup);
                }
            }

            Heading("Groups");
            foreach (var other in _index.Groups)
            {
                // Every group is listed, the one being edited included.
                Choice(group, slot, kind, subject, GroupSubject, other.Guid, Names.Group(other.Guid));
            }

            Heading("Hercs");
            foreach (var entry in _index.Layout.Entries(MechRow))
            {
                Choice(group, slot, kind, subject, HercSubject, entry.Guid,
                    Names.Object(new ObjectKey(MechRow, entry.Guid)));
            }

            Heading("Structures and ground vehicles");
            foreach (var entry in _index.Layout.Entries(BaseRow))
            {
                Choice(group, slot, kind, subject, StructureSubject, entry.Guid,
                    Names.Object(new ObjectKey(BaseRow, entry.Guid)));
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        // Only a target the mission still holds gets the link.
        if (kind == GroupSubject)
        {
            _links.LayoutGroup(subject);
        }
        else if (MissionIndex.SubjectKey(kind, subject) is { } key)
        {
            _links.Object(key);
        }

        if (verb == Defend)
        {
            var planned = _index.Group(group);
            // Fires only for a Defend order of a non-squad group whose target's side matches its
            // own; a target with no side never warns.
            if (planned is { IsSquad: false } && SideOf(kind, subject) is { } region && region == planned.Side)
            {
                EditorText.Problem("Its target is on its own team, which it never attacks, and it goes after no other enemy: choose an enemy, or \"Patrol\" under \"Does\".");
            }
        }
    }

    /// <summary>the side this subject's unit is on, or null when it has none.</summary>
    private MissionSide? SideOf(short kind, short subject)
    {
        // Groups carry their side themselves; other subjects are looked up as placed objects
        // through their key.
        if (kind == GroupSubject)
        {
            return _index.Group(subject)?.Side;
        }

        return MissionIndex.SubjectKey(kind, subject) is { } key ? _index.Plan.Object(key)?.Side : null;
    }

    private static void Heading(string text)
    {
        ImGui.Separator();
        ImGui.TextDisabled(text);
    }

    /// <summary>Selecting the subject that is already the current one changes nothing.</summary>
    private void Choice(short group, int slot, short kind, short subject, short choiceKind, short guid, RecordName name)
    {
        // A subject matches only when both kind and guid agree, since the same guid can appear
        // under different headings.
        var selected = kind == choiceKind && subject == guid;
        // The ID joins kind and guid, so group 5 and herc 5 become "0.5" and "1.5" and do not
        // collide.
        if (Selectable(name, $"{choiceKind}.{guid}", selected) && !selected)
        {
            _editor.RequestSubject(group, slot, choiceKind, guid);
        }
    }

    /// <summary>
    /// Which trigger takes the group on to its next order.
    /// </summary>
    private void DrawEnding(short group, int slot, short verb, short action, bool hasNext, bool locked)
    {
        Label("Ends when");
        ImGui.BeginDisabled(locked);
        // A value comes back only when a new trigger is picked, and only that becomes a request.
        if (ActionChoice.Draw("##ends", action, _index, Names) is { } idle)
        {
            _editor.RequestAction(group, slot, idle);
        }

        ImGui.EndDisabled();

        // The trigger link and its note need the trigger to still exist in the index.
        if (action != NoTrigger && _index.Action(action) != null)
        {
            _links.Trigger(action);
            EditorText.Note("When that trigger activates, the group moves on to its next order.");
        }
        else if (hasNext && (verb == Ram || verb == Sleep))
        {
            EditorText.Note("Ram and Sleep never end by themselves: with no trigger here, the group never reaches its next order.");
        }
    }

    /// <summary>A fixed label column, so every combo and control in the panel lines up.</summary>
    private static void Label(string text)
    {
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted(text);
        // The column is the larger of a scaled 80 pixels and the width of "Ends when", the longest
        // label, plus spacing, so all four labels line up.
        ImGui.SameLine(MathF.Max(ScaledImGui.Scaled(80f), ImGui.CalcTextSize("Ends when").X + ImGui.GetStyle().ItemSpacing.X));
        // A width of -1 stretches the next control to the panel's right edge.
        ImGui.SetNextItemWidth(-1);
    }

    private static bool Button(string label, string? reason)
    {
        // The button is disabled whenever there is a reason, and the tooltip is attached after
        // EndDisabled so it names that reason.
        ImGui.BeginDisabled(reason != null);
        var clicked = ImGui.Button(label);
        ImGui.EndDisabled();
        EditorText.Tooltip(reason);
        return clicked;
    }

    private static bool SmallButton(string label, string? reason)
    {
        ImGui.BeginDisabled(reason != null);
        var clicked = ImGui.SmallButton(label);
        ImGui.EndDisabled();
        EditorText.Tooltip(reason);
        return clicked;
    }
}
