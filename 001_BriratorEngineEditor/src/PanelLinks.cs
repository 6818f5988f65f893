using System;
using System.Linq;
using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// One shared renderer for every place an inspector refers to a placed object or a trigger, so
/// a reference that points back to an objective reads the same wherever it appears and a
/// selection made anywhere lands in exactly one state holder.
/// The linked name is fit to the panel's width, with the mission number after it; the index's
/// name, kept whole, is on hover.
/// </summary>
internal sealed class PanelLinks
{
    /// <summary>The linked name's colour, a pale blue that stays readable on the panel's ground.</summary>
    private static readonly Vector4 LinkColor = new(0.55f, 0.78f, 1f, 1f);

    private readonly MissionIndex _scene;
    private readonly SelectionState _selection;

    public PanelLinks(MissionIndex scene, MissionNames names, SelectionState selection)
    {
        _scene = scene;
        Names = names;
        _selection = selection;
    }

    /// <summary>the shared name index this renderer reads, for the rows that pick a subject by name.</summary>
    public MissionNames Names { get; }

    /// <summary>
    /// A link to another editor object, with the name of the record it refers to and its number.
    /// </summary>
    public void Link(string label, EditorSelection target, float reserve = 0)
        => Link(new RecordName(label), target, reserve);

    public void Link(RecordName name, EditorSelection target, float reserve = 0)
    {
        // The reserve keeps room on the line for text drawn after the link.
        var label = NameText.FitText(name, ImGui.GetContentRegionAvail().X - reserve);
        ImGui.PushStyleColor(ImGuiCol.Text, LinkColor);
        // The id comes from the full name, so fitting the label never changes it. The size limits
        // the clickable area to the text, not the whole row.
        if (ImGui.Selectable(label + "##" + name.Full, false, ImGuiSelectableFlags.None, ImGui.CalcTextSize(label)))
        {
            // Any link selects through the one shared selection holder.
            _selection.Current = target;
        }

        ImGui.PopStyleColor();
        NameText.Hover(name, label);

        // The number sits close after the name, at inner spacing rather than item spacing.
        if (name.Number is { } number)
        {
            ImGui.SameLine(0, ImGui.GetStyle().ItemInnerSpacing.X);
            ImGui.TextDisabled(number);
        }
    }

    /// <summary>A trigger is an action the editor plans.</summary>
    public void Trigger(short guid, float reserve = 0)
    {
        if (_scene.Action(guid) != null)
        {
            Link(Names.Trigger(guid), new ActionSelection(guid), reserve);
        }
        else
        {
            // A dangling trigger reference is still shown, as a note in place of a link.
            EditorText.Note("A trigger not in the mission");
        }
    }

    /// <summary>A countdown, linked only while the mission holds it.</summary>
    public void Countdown(short guid, float reserve = 0)
    {
        if (_scene.Layout.Entry<ActionTimer30>(guid) != null)
        {
            Link(Names.Countdown(guid), new TimerSelection(guid), reserve);
        }
    }

    /// <summary>A group, linked only while the mission holds it.</summary>
    public void LayoutGroup(short guid, float reserve = 0)
    {
        if (_scene.Group(guid) != null)
        {
            Link(Names.Group(guid), new GroupSelection(guid), reserve);
        }
    }

    /// <summary>A group link that fits a list's width instead of the rest of the panel's.</summary>
    public void ShortLayoutGroup(short guid, float reserve = 0)
    {
        if (_scene.Group(guid) != null)
        {
            Link(Names.GroupBrief(guid), new GroupSelection(guid), reserve);
        }
    }

    public void Object(ObjectKey key, float reserve = 0)
    {
        var name = Names.Object(key);
        // A key the scene no longer holds still shows its name, without a link.
        if (_scene.ObjectOf(key) != null)
        {
            Link(name, new ObjectSelection(key.Row, key.Guid), reserve);
        }
        else
        {
            NameText.Draw(name, reserve);
        }
    }

    /// <summary>
    /// A link for a placed object, through the key the scene holds for it; nothing for one it
    /// holds no key for.
    /// </summary>
    public void Object(SceneObject placed, float reserve = 0)
    {
        if (_scene.KeyOf(placed) is { } key)
        {
            Object(key, reserve);
        }
    }

    /// <summary>
    /// A link to a layout area by guid, which selects its own outline (AreaSelection).
    /// </summary>
    public void LayoutArea(short guid)
    {
        Link(Names.Area(guid), new AreaSelection(guid));
    }

    public void LayoutRoute(short guid)
    {
        // No vertex: the link selects the whole route.
        Link(Names.Route(guid), new RouteSelection(guid, -1));
    }

    /// <summary>A link to a mission objective's source record.</summary>
    public void Objective(int record)
    {
        Link(Names.Objective(record), new ObjectiveSelection(record));
    }

    /// <summary>
    /// The references a delete refuses on, each linked to its own editor object: a mission
    /// objective to its source record, a trigger to its panel.
    /// </summary>
    public void References(DeleteNamers names, System.Collections.Generic.IReadOnlyList<short>? ownRoute = null,
        System.Collections.Generic.IReadOnlyList<short>? fired = null)
    {
        // Each loop uses its own id prefix, so the same number as an objective, a target and a
        // fired trigger never collides.
        foreach (var record in names.Objectives)
        {
            ImGui.PushID($"objective{record}");
            Objective(record);
            ImGui.PopID();
        }

        foreach (var trigger in names.Triggers)
        {
            ImGui.PushID($"target{trigger}");
            Trigger(trigger);
            ImGui.PopID();
        }

        foreach (var trigger in fired ?? Array.Empty<short>())
        {
            ImGui.PushID($"fired{trigger}");
            // The room for the suffix is reserved first, so the fitted name and ": fired by it"
            // share one line.
            Trigger(trigger, EditorText.AfterRoom(": fired by it"));
            EditorText.After(": fired by it");
            ImGui.PopID();
        }

        // One link per group (its own route counts as an order): the slot list is printed
        // beside it, not in place of it.
        foreach (var group in names.Orders.Select(order => order.Group)
                     .Concat(ownRoute ?? Array.Empty<short>()).Distinct().ToList())
        {
            // Slot numbers are shown one-based: slots 0 and 2 become the first and third order. A
            // group named both by orders and by its own route still gets one link.
            var slots = names.Orders.Where(order => order.Group == group)
                .Select(order => MissionText.Ordinal(order.Slot + 1) + " order").ToList();
            if (ownRoute != null && ownRoute.Contains(group))
            {
                slots.Add("its own route (not editable yet)");
            }

            var beside = ": " + string.Join(", ", slots);
            ImGui.PushID($"group{group}");
            ShortLayoutGroup(group, EditorText.AfterRoom(beside));
            EditorText.After(beside);
            ImGui.PopID();
        }

        Counted(names.Templates, "template of a random table", "templates of random tables");
        Counted(names.UnrunOrders, "order no group runs", "orders no group runs");
    }

    private static void Counted(int count, string one, string several)
    {
        if (count > 0)
        {
            // A count of zero prints nothing, and one takes the singular wording.
            ImGui.TextWrapped(count == 1 ? "1 " + one : $"{count} {several}");
        }
    }
}
