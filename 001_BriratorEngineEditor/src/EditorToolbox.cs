using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brirator.Engine.Content;
using Brirator.Engine.Platform;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using ImGuiNET;
using ImGuiVector2 = System.Numerics.Vector2;

namespace Brirator.Engine.Editor;

// Everything you can ask the editor to bring into the mission: hercs, flyers, ground vehicles,
// structures and whole bases, with the route, trigger area and terrain tools on tabs beside them.
// The whole thing is one window on the left edge of the view, with one tab per kind: an entry is
// dragged onto the ground, or double-clicked into the middle of the view. None of it touches the
// mission itself; that is the editor's part, handed over in a request and taken away with
// TakeRequest.
internal sealed class EditorToolbox
{
    private readonly UnitTypeCatalog _catalog;                  // The unit types on offer.

    private MissionSide _side;                                  // The side whose units are listed,
                                                                              // and chosen units go to.

    // The group of the selection that joins a chosen unit, if any.
    private short? _joinTicked;

    private short? _selectedGroup;                              // The selection's group, when there is one.
    private Func<ToolboxKind, string?>? _whyNotJoin;            // Why it will not take this kind in.
    private short? _joinGroup;                                  // What a click will join: the selected
                                                               // group, when it may.

    // A row is chosen by what it stands for, not by its place in the list.
    private (ToolboxKind Kind, int TypeIndex)? _chosen;

    // The entry being dragged, by value.
    private (ToolboxKind Kind, int TypeIndex)? _dragging;
    private ToolboxRequest? _request;

    // The status line: why the last request was refused. Cleared when a request goes out.
    public string? Status { get; set; }
    private ToolboxTab _tab;                                    // Which tab is in front.

    // The active state of the two tools last seen, to bring their tabs to front only when one
    // of them becomes active.
    private bool _routesWereActive;

    private bool _areasWereActive;

    // True while the sculpting tab is in front.
    public bool SculptShown => _tab == ToolboxTab.SculptTerrain;

    // True while an entry is being dragged, even before the pointer has left the panel.
    public bool Dragging => _dragging != null;

    // The drag in flight. Null when nothing is dragged.
    public ToolboxDrag? Drag => _dragging is { } chosen
        ? new ToolboxDrag(chosen.Kind, chosen.TypeIndex, _side)
        : null;

    // True while the drag is over a window rather than the ground: letting go then cancels it,
    // the way letting go over the ground puts the entry down.
    public bool DragOverPanel { get; private set; }
    private readonly string? _flyersLeftOut;                    // Why the flyers are not offered.

    // Why the vehicles are not offered.
    private readonly string? _vehiclesLeftOut;

    // Why no entry of each kind will go in right now. Set by Draw each frame.
    private string? _whyNoHerc;

    private string? _whyNoFlyer;
    private string? _whyNoVehicle;
    private string? _whyNoStructure;
    private Func<BaseTemplate, string?>? _whyNoBase;
    private readonly string[] _baseContents;                     // The Bases tab's row tooltips, built once.

    // What is said of an object that is no longer there.
    public static string ObjectGone(int row) => row switch
    {
        12 or 13 => GroupGone,
        _ => GroupGone,
    };

    public const string GroupGone = "Not found.";

    public EditorToolbox(GameContent content)
    {
        _catalog = new UnitTypeCatalog(content);
        // The list is copied once. Entries appear in the catalog's order, filtered per tab and
        // side in DrawEntries.
        _entries = _catalog.Entries.ToArray();
        _flyersLeftOut = _catalog.FlyersLeftOut;
        _vehiclesLeftOut = _catalog.VehiclesLeftOut;
        // One tooltip per template, in BaseTemplates.All order, so _baseContents[index] lines up
        // with the loop in DrawBases.
        _baseContents = BaseTemplates.All.Select(Contents).ToArray();
    }

    // One entry per selectable: the kind of it, its Type row, and the name shown.
    private readonly (ToolboxKind Kind, int TypeIndex, string Name)[] _entries;

    // The last request made, handed over once.
    public ToolboxRequest? TakeRequest()
    {
        // Taking clears it, so each request is acted on at most once.
        var request = _request;
        _request = null;
        return request;
    }

    public void Draw(ImGuiVector2 display, float menuBarHeight,                        // The window; below both bars.
        bool enabled,
        short? selectedGroup, string? selectedGroupName,                        // The selection's group, if any.
        Func<ToolboxKind, string?>? whyNotJoin,                                 // Why it will not take kind.
        string? whyNoHerc, string? whyNoFlyer,
        string? whyNoVehicle, string? whyNoStructure,
        Func<BaseTemplate, string?>? whyNoBase,
        RoutePlacing routes, AreaPlacing areas,
        TerrainSculptor sculptor)
    {
        _whyNoHerc = whyNoHerc;
        _whyNoFlyer = whyNoFlyer;
        _whyNoVehicle = whyNoVehicle;
        _whyNoStructure = whyNoStructure;
        _whyNoBase = whyNoBase;
        _selectedGroup = selectedGroup;
        _whyNotJoin = whyNotJoin;
        // Only DrawKind sets this again. On the Routes, Trigger Areas, Bases and Sculpt tabs it
        // stays null, so Joining is false and nothing there can join a group.
        _joinGroup = null;
        // The window starts under the menu bar and the outliner panel, and runs to the bottom of
        // the display.
        var top = menuBarHeight + MissionOutliner.PanelHeight(display, menuBarHeight);
        // Below the outliner, down to the bottom of the view.
        ImGui.SetNextWindowPos(new ImGuiVector2(0, top));
        // The width of 360 is scaled like the rest of the UI. The height fills what is left below
        // `top`.
        ImGui.SetNextWindowSize(new ImGuiVector2(ScaledImGui.Scaled(360), display.Y - top));
        // Each of the two tools' own tabs comes to front when its tool becomes active.
        if (Opened(routes.Active, ref _routesWereActive)) _tab = ToolboxTab.Routes;
        // Checked after routes, so if both tools become active in the same frame, Trigger Areas
        // ends up in front.
        if (Opened(areas.Active, ref _areasWereActive)) _tab = ToolboxTab.TriggerAreas;

        if (ImGui.Begin("Toolbox",
            ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize |
            ImGuiWindowFlags.NoCollapse))
        {
            DrawTabs();
            switch (_tab)
            {
                case ToolboxTab.Routes:
                    routes.DrawToolboxEntry();
                    break;
                case ToolboxTab.TriggerAreas:
                    areas.DrawToolboxEntry();
                    break;
                case ToolboxTab.Hercs:
                    DrawKind(ToolboxKind.Herc, enabled, selectedGroupName);
                    break;
                case ToolboxTab.Flyers:
                    DrawKind(ToolboxKind.Flyer, enabled, selectedGroupName);
                    break;
                case ToolboxTab.GroundVehicles:
                    DrawKind(ToolboxKind.Vehicle, enabled, selectedGroupName);
                    break;
                case ToolboxTab.Bases:
                    DrawBases(enabled);
                    break;
                case ToolboxTab.SculptTerrain:
                    sculptor.DrawToolboxEntry();
                    break;
                default:
                    DrawKind(ToolboxKind.Structure, enabled, selectedGroupName);
                    break;
            }
        }
        ImGui.End();

        DragOverPanel = false;
        if (_dragging is { } drag)
        {
            ImGui.SetTooltip($"{NameOf(drag.Kind, drag.TypeIndex)}: let go over the ground to add it");
            // Called after End, so AnyWindow asks about every window. AllowWhenBlockedByActiveItem
            // is needed because the dragged selectable stays the active item, which would
            // otherwise hide the hover from the check.
            DragOverPanel = ImGui.IsWindowHovered(ImGuiHoveredFlags.AnyWindow |
                                                  ImGuiHoveredFlags.AllowWhenBlockedByActiveItem);
            // Letting go always ends the drag. It becomes a request only if the panel is enabled,
            // the kind or base is still allowed by this frame's reasons, and the pointer is off
            // every window.
            if (!ImGui.IsMouseDown(ImGuiMouseButton.Left))
            {
                if (enabled && WhyNo(drag.Kind, drag.TypeIndex) == null && !DragOverPanel)
                    Request(drag.Kind, drag.TypeIndex, atPointer: true);
                _dragging = null;
            }
        }
    }

    // The tabs, in rows that run across the panel.
    private void DrawTabs()
    {
        var style = ImGui.GetStyle();
        var right = ImGui.GetWindowPos().X + ImGui.GetWindowContentRegionMax().X;
        for (var i = 0; i < TabLabels.Length; i++)
        {
            var (tab, label) = TabLabels[i];
            var current = tab == _tab;
            ImGui.PushStyleColor(ImGuiCol.Button,
                ImGui.GetColorU32(current ? ImGuiCol.TabActive : ImGuiCol.Tab));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, ImGui.GetColorU32(ImGuiCol.TabHovered));
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, ImGui.GetColorU32(ImGuiCol.TabActive));
            if (ImGui.Button(label))
                _tab = tab;
            // Three pops, matching the three colours pushed above.
            ImGui.PopStyleColor(3);
            // Laid in rows that run across the width of the window: the next tab goes on the
            // same line when its label fits.
            if (i + 1 < TabLabels.Length)
            {
                var next = ImGui.CalcTextSize(TabLabels[i + 1].Label).X + style.FramePadding.X * 2;
                // The next label goes on this row only if the row so far, one item gap, and the
                // next button's width (label plus padding on both sides) all fit inside the
                // content region's right edge.
                if (ImGui.GetItemRectMax().X + style.ItemSpacing.X + next <= right)
                    ImGui.SameLine();
            }
        }

        ImGui.Separator();
    }

    // True once, when a tool becomes active.
    private static bool Opened(bool active, ref bool was)
    {
        // Rising edge only. Going from false to true returns true once; true to true, or true to
        // false, returns false.
        var opened = active && !was;
        was = active;
        return opened;
    }

    private static readonly (ToolboxTab Tab, string Label)[] TabLabels =
    [
        (ToolboxTab.Routes, "Routes"),
        (ToolboxTab.TriggerAreas, "Trigger Areas"),
        (ToolboxTab.Hercs, "Hercs"),
        (ToolboxTab.Flyers, "Flyers"),
        (ToolboxTab.GroundVehicles, "Ground Vehicles"),
        (ToolboxTab.Structures, "Structures"),
        (ToolboxTab.Bases, "Bases"),
        (ToolboxTab.SculptTerrain, "Sculpt Terrain"),
    ];

    private void DrawKind(ToolboxKind kind, bool enabled, string? selectedGroupName)
    {
        // Whether the selection's group will take the kind being dragged, or else this tab's kind.
        var why = _selectedGroup != null && _whyNotJoin != null
            ? _whyNotJoin(_dragging?.Kind ?? kind)
            : null;
        _joinGroup = _selectedGroup != null && why == null
            ? _selectedGroup
            : null;
        DrawContents(kind, enabled, selectedGroupName, why);
    }

    private void DrawContents(ToolboxKind kind, bool enabled, string? selectedGroup, string? whyNotJoin)
    {
        ImGui.TextWrapped("Drag an entry onto the ground, or double-click it to add it in the middle of the view.");
        var joining = _joinGroup != null;
        // The tick is stored as the group it was ticked for. If the selection moves to another
        // group, _joinTicked no longer equals _joinGroup, so Joining turns false and the box shows
        // unticked without being cleared.
        var supported = Joining;
        ImGui.BeginDisabled(!joining);
        // The "###join" suffix keeps the checkbox's ImGui ID fixed while its visible label changes
        // with the group's name, so its state is not lost when the selection changes.
        if (ImGui.Checkbox(selectedGroup != null ? $"Join {selectedGroup}###join" : "Join the selected group###join",
            ref supported))
            _joinTicked = supported ? _joinGroup : null;
        ImGui.EndDisabled();
        // A refusal reason is shown in place of the hint to select a group.
        if (whyNotJoin != null) EditorText.Reason(whyNotJoin, "");
        else if (selectedGroup == null) EditorText.Note("Select a group, or one of its members, to join it.");

        var joinsGroup = Joining;
        // When joining, the team radio buttons are greyed out because the unit takes the group's
        // team.
        ImGui.BeginDisabled(joinsGroup);
        DrawTeam();
        ImGui.EndDisabled();
        if (joinsGroup) EditorText.Note("It takes the group's team.");
        var allowed = Allowed(kind, enabled);
        // The chosen row counts only if it is of this tab's kind and still listed for the current
        // side. Switching the team can unlist it, which greys out the Add button.
        var chosenEntry = _chosen is { Kind: var kindOfChosen } chosen && kindOfChosen == kind && Listed(kind, chosen.TypeIndex);
        ImGui.BeginDisabled(!chosenEntry || !allowed);
        if (ImGui.Button("Add in the middle of the view") && _chosen is { TypeIndex: var entry })
            Request(kind, entry, atPointer: false);
        ImGui.EndDisabled();
        if (Status != null) ImGui.TextWrapped(Status);
        ImGui.Separator();
        switch (kind)
        {
            case ToolboxKind.Herc:
                EditorText.Note(_side == MissionSide.Side1
                    ? "A new HERC starts in its own group with default orders."
                    : "A new HERC starts in its own group with default orders.");
                break;
            case ToolboxKind.Flyer:
                EditorText.Note(_side == MissionSide.Side1
                    ? "A new flyer starts in its own group with default orders."
                    : "A new flyer starts in its own group with default orders.");
                break;
            case ToolboxKind.Vehicle:
                EditorText.Note("A new ground vehicle starts in its own group with default orders.");
                break;
        }
        EditorText.Reason(WhyNo(kind), "");
        ImGui.BeginChild("entries");
        DrawEntries(kind, allowed);
        string? left = kind switch { ToolboxKind.Flyer => _flyersLeftOut, ToolboxKind.Vehicle => _vehiclesLeftOut, _ => null };
        if (left != null)
            EditorText.Note(left);
        ImGui.EndChild();
    }

    // The side the new unit's team comes from.
    private void DrawTeam()
    {
        ImGui.AlignTextToFramePadding();
        ImGui.Text("Team:");
        foreach (var side in Enum.GetValues<MissionSide>())
        {
            ImGui.SameLine();
            if (ImGui.RadioButton(side.ToString(), _side == side))
                _side = side;
        }
    }

    // The Bases tab: ready-made bases, dragged onto the ground or double-clicked into the
    // middle of the view.
    private void DrawBases(bool enabled)
    {
        ImGui.TextWrapped("Drag an entry onto the ground, or double-click it to add it in the middle of the view.");
        DrawTeam();
        // Why the chosen base will not go in right now: the Add button is greyed out and the
        // reason said below it.
        var why = _chosen is { Kind: ToolboxKind.Base } close
            ? WhyNo(ToolboxKind.Base, close.TypeIndex) : null;
        // Greyed out unless a base is chosen, the panel is enabled, and that base has no reason
        // against it.
        ImGui.BeginDisabled(_chosen is not { Kind: ToolboxKind.Base } || !enabled || why != null);
        if (ImGui.Button("Add in the middle of the view") && _chosen is { TypeIndex: var template })
            Request(ToolboxKind.Base, template, atPointer: false);
        ImGui.EndDisabled();
        if (Status != null) ImGui.TextWrapped(Status);
        ImGui.Separator();
        EditorText.Note("A new base is one group of structures that lays a base pad: it stands at a fixed spot in the ground tile it is put on, and the ground under the pad is levelled.");
        EditorText.Reason(why, "");
        ImGui.BeginChild("entries");
        for (var index = 0; index < BaseTemplates.All.Count; index++)
        {
            var thisEntry = (ToolboxKind.Base, index);
            var entryWhy = WhyNo(ToolboxKind.Base, index);
            var allowed = enabled && entryWhy == null;
            // The index after "##base" keeps the IDs unique when two bases share a name.
            var label = $"{BaseTemplates.All[index].Name}##base{index}";
            var isChosen = _chosen is var chosen && chosen.HasValue && chosen.GetValueOrDefault().Kind == thisEntry.Base && chosen.GetValueOrDefault().TypeIndex == thisEntry.index;
            if (ImGui.Selectable(label, isChosen,
                ImGuiSelectableFlags.AllowDoubleClick))
            {
                _chosen = thisEntry;
                // Double-clicked, it lands in the middle of the view, the way the structures go.
                if (allowed && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                    Request(ToolboxKind.Base, index, atPointer: false);
            }

            // Dragged, it follows the pointer over the ground and goes in wherever it is let
            // go, the way the structures do.
            if (allowed && _dragging is null && ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
            {
                _dragging = thisEntry;
                _chosen = thisEntry;
            }

            // The contents on hover, with why the base will not go in.
            EditorText.Tooltip(entryWhy != null ? _baseContents[index] + "\n\n" + entryWhy : _baseContents[index]);
        }

        EditorText.Note("The base names are the editor's own. Each base holds the structures the original missions most often place in its formation, ground vehicles included.");
        ImGui.EndChild();
    }

    // What is on a base, named and counted as the editor will put it down, structures first
    // and then ground vehicles.
    private string Contents(BaseTemplate template)
    {
        var lines = new List<string>();
        // Going false then true lists structures first, then ground vehicles.
        foreach (var vehicles in new[] { false, true })
        {
            // Counts each type once. A template holding types A, A, B gives "2 " plus A's name,
            // and "1 " plus B's name.
            var groups = template.Types.Where(type => BaseObject.IsGroundVehicle(type) == vehicles)
                .GroupBy(type => type)
                .Select(same => $"{same.Count()} {_catalog.NameOf(
                    vehicles ? ToolboxKind.Vehicle : ToolboxKind.Structure, same.Key)}")
                .ToList();
            // An empty section gets no heading. A template with no types yields an empty string.
            if (groups.Count > 0)
            {
                lines.Add(vehicles ? "Ground vehicles:" : "Structures:");
                lines.AddRange(groups);
            }
        }

        return string.Join("\n", lines);
    }

    private void DrawEntries(ToolboxKind kind, bool enabled)
    {
        foreach (var (entryKind, typeIndex, name) in _entries)
        {
            // Only this tab's kind, and only what is offered for the side.
            if (entryKind != kind || !Listed(kind, typeIndex)) continue;
            var entry = (kind, typeIndex);

            // The kind and type index after "##" make each row's ID unique even when two names are
            // the same.
            var label = $"{name}##{kind}{typeIndex}";
            if (ImGui.Selectable(label, _chosen == entry, ImGuiSelectableFlags.AllowDoubleClick))
            {
                _chosen = entry;
                // Double-clicked, the entry lands in the middle of the view.
                if (enabled && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                    Request(kind, typeIndex, atPointer: false);
            }

            // Dragged, the entry follows the pointer over the ground and goes in wherever it is
            // let go.
            if (enabled && _dragging is null && ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
            {
                _dragging = entry;
                _chosen = entry;
            }
        }
    }

    // Whether an entry of this kind belongs in the list for the side, as the catalog decides.
    private bool Listed(ToolboxKind kind, int typeIndex) => UnitTypeCatalog.OffersFor(kind, typeIndex, _side);

    private bool Allowed(ToolboxKind kind, bool enabled) => enabled && WhyNo(kind) == null;

    // Why no entry of this kind will go in right now, if there is an answer.
    private string? WhyNo(ToolboxKind kind) => kind switch
    {
        ToolboxKind.Herc => _whyNoHerc,
        ToolboxKind.Flyer => _whyNoFlyer,
        ToolboxKind.Vehicle => _whyNoVehicle,
        ToolboxKind.Base => null,
        _ => _whyNoStructure,
    };

    private string? WhyNo(ToolboxKind kind, int typeIndex) =>
        kind == ToolboxKind.Base
            ? _whyNoBase?.Invoke(BaseTemplates.All[typeIndex])
            : WhyNo(kind);

    private void Request(ToolboxKind kind, int typeIndex, bool atPointer)
    {
        short? joinGroup = null;
        // Bases never join a group. Other kinds join only when the tick is set for the group a
        // click would join.
        if (kind != ToolboxKind.Base && Joining && _joinGroup is { } group)
        {
            // The selection's group may turn this kind down.
            if (_selectedGroup != null)
            {
                var reason = _whyNotJoin?.Invoke(kind);
                if (reason != null) { Status = reason; return; }
            }

            joinGroup = group;
        }

        // Overwrites any request not yet taken, so only the latest click or drop reaches the
        // editor.
        _request = new ToolboxRequest(kind, typeIndex, _side, atPointer, joinGroup);
        // A request that goes out clears the last refusal.
        Status = null;
    }

    // Whether the Join tick is ticked for the group a click would join.
    private bool Joining => _joinGroup.HasValue && _joinTicked == _joinGroup;

    private string NameOf(ToolboxKind kind, int typeIndex) =>
        kind == ToolboxKind.Base
            ? BaseTemplates.All[typeIndex].Name :
            Array.Find(_entries, entry => entry.Kind == kind && entry.TypeIndex == typeIndex)
                .Name ?? $"Type {typeIndex}";
}

// A route's waypoint, by the route's number and the waypoint's index.
internal sealed record WaypointTarget(short Route, int Index, bool WithLast, bool Detach = false) : MoveTarget;

// A trigger area's corner, by the area's number and the corner's index.
internal sealed record AreaCornerTarget(short Area, int Corner, bool Detach = false) : MoveTarget;
