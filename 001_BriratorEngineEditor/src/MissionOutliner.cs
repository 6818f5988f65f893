using System.Numerics;
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The Mission panel, docked to the left edge under the menu bar with the Toolbox below it. It lists the
/// mission's records by kind — groups and their members, routes, trigger areas, triggers, countdowns, random
/// tables, conditions, win or lose conditions — and the problems the mission check finds; a click on a row
/// selects what it names. A selection asked to be found opens its list and scrolls to it.
/// </summary>
internal sealed class MissionOutliner
{
    /// <summary>The panel's width before scaling: the Toolbox's, so the two stack.</summary>
    private const float PanelWidth = 360f;

    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly MissionNames _names;
    private readonly SelectionState _selection;
    private IReadOnlyList<EditorFinding> _findings = [];
    // Set when the selection asks to be found; the row that holds it then opens and scrolls into view.
    private bool _reveal;

    public MissionOutliner(MissionDocument source, MissionIndex sceneIndex, MissionNames names, SelectionState selection)
    {
        _source = source;
        _index = sceneIndex;
        _names = names;
        _selection = selection;
        selection.FocusRequested += _ => _reveal = true;
        Recheck();
    }

    // Handed over once built, after the outliner: see EditorMission.
    public RoutePlacing Placing { get; set; } = null!;
    public AreaPlacing AreaPlacing { get; set; } = null!;
    public ObjectiveEditor Objectives { get; set; } = null!;
    public ActionEditor Actions { get; set; } = null!;
    public TimerEditor Timers { get; set; } = null!;
    public ConditionEditor Conditions { get; set; } = null!;
    public RandomTables Tables { get; set; } = null!;

    /// <summary>The panel's height: the upper half of what the menu bar leaves.</summary>
    public static float PanelHeight(Vector2 display, float menuBarHeight) => MathF.Floor((display.Y - menuBarHeight) / 2f);

    /// <summary>Runs the mission check again, after an edit changed the mission.</summary>
    public void Recheck() => _findings = new MissionLint(_source, _index, _names.Types).Findings;

    public void Draw(Vector2 framebuffer, float menuBarHeight)
    {
        ImGui.SetNextWindowPos(new Vector2(0, menuBarHeight));
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(PanelWidth), PanelHeight(framebuffer, menuBarHeight)));
        if (ImGui.Begin("Mission", ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoCollapse))
        {
            var layout = _index.Layout;
            if (Header("Groups", _index.Groups.Count, _selection.Current is GroupSelection or ObjectSelection))
                foreach (var group in _index.Groups)
                {
                    Row(_names.Group(group.Guid), new GroupSelection(group.Guid));
                    ImGui.Indent();
                    foreach (var key in group.Members)
                        Row(new RecordName(_names.MemberName(key)), new ObjectSelection(key.Row, key.Guid));
                    ImGui.Unindent();
                }

            if (Header("Routes", _index.Routes.Count, _selection.Current is RouteSelection))
            {
                ImGui.BeginDisabled(Placing.Active || Placing.WhyNoStart != null);
                if (ImGui.SmallButton("New route")) Placing.BeginNew();
                ImGui.EndDisabled();
                foreach (var route in _index.Routes)
                    Row(_names.Route(route.Guid), new RouteSelection(route.Guid));
            }

            if (Header("Trigger areas", _index.Areas.Count, _selection.Current is AreaSelection))
            {
                AreaPlacing.DrawStartButtons(small: true);
                foreach (var area in _index.Areas)
                    Row(_names.Area(area.Guid), new AreaSelection(area.Guid));
            }

            if (Header("Triggers", _index.Actions.Count, _selection.Current is ActionSelection))
            {
                if (ImGui.SmallButton("New trigger")) Actions.RequestCreate();
                EditorText.Reason(Actions.Failure);
                foreach (var action in _index.Actions)
                    Row(_names.Trigger(action.Guid), new ActionSelection(action.Guid));
            }

            var timers = layout.Entries<ActionTimer30>();
            if (Header("Countdowns", timers.Count, _selection.Current is TimerSelection))
            {
                if (ImGui.SmallButton("New countdown")) Timers.RequestCreate();
                EditorText.Reason(Timers.Failure);
                foreach (var timer in timers)
                    Row(_names.Countdown(timer.Guid), new TimerSelection(timer.Guid));
            }

            var tables = Tables.All;
            var conditions = Conditions.Listed.Where(condition => !tables.Contains(condition.GUID)).ToList();
            bool onCondition = _selection.Current is ConditionSelection;
            if (Header("Random tables", tables.Count, onCondition))
                foreach (var table in tables)
                    Row(new RecordName(Tables.Title(Tables.Read(table))), new ConditionSelection(table));

            if (Header("Conditions", conditions.Count, onCondition))
                foreach (var record in conditions)
                    Row(new RecordName($"Condition {record.GUID}: {ConditionEditing.Describe(_source.Mission, record)}"),
                        new ConditionSelection(record.GUID));

            if (Header("Win or lose conditions", layout.Objectives.Count, _selection.Current is ObjectiveSelection))
                foreach (var objective in layout.Objectives)
                    Row(_names.Objective(objective), new ObjectiveSelection(objective.Index));

            if (Header("Problems", _findings.Count, false))
                for (int at = 0; at < _findings.Count; at++)
                {
                    ImGui.PushID(at);
                    var finding = _findings[at];
                    if (EditorText.WrappedSelectable(ProblemText.Of(finding, _names, layout), "problem",
                            finding.Target is { } target && _selection.Is(target)) && finding.Target is { } picked)
                        _selection.Focus(picked);
                    ImGui.PopID();
                }
        }

        _reveal = false;
        ImGui.End();
    }

    /// <summary>A list's header with its count; it opens by itself when the selection asked to be found lies in it.</summary>
    private bool Header(string label, int count, bool holdsSelection)
    {
        if (_reveal && holdsSelection) ImGui.SetNextItemOpen(true);
        return ImGui.CollapsingHeader($"{label} ({count})###{label}");
    }

    private void Row(RecordName name, EditorSelection target)
    {
        bool selected = _selection.Is(target);
        if (NameText.Selectable(name, target.ToString(), selected) && !selected)
            _selection.Current = target;
        if (selected && _reveal) ImGui.SetScrollHereY();
    }
}
