using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Platform;
using ImGuiNET;
using System;
using System.Linq;

namespace Brirator.Engine.Editor;

/// <summary>
/// The inspector for one of the mission's objectives: its role as a win or lose condition, who it is asked of, what has to happen, the route it reads, its status
/// alert text, the campaign variables it sets and its deletion.
/// </summary>
internal sealed class ObjectiveView
{
    private const int MechRow = 12;
    private const int BaseRow = 14;
    private readonly MissionIndex _index;
    private readonly ObjectiveEditor _editor;
    private readonly PanelLinks _links;
    private readonly PresentWhenView _presentWhen;
    private readonly PresenceEditor _presence;
    private readonly LineField _lines = new();
    private readonly CampaignVariableWrites _writes = new();

    // The distances the clearing conditions' notes give, in metres.
    private const int ClearRange = 80000;
    private const int ClearTargetRange = 100000;

    public ObjectiveView(MissionIndex index, ObjectiveEditor editor, PanelLinks links, PresentWhenView presentWhen, PresenceEditor presence)
    {
        _index = index;
        _editor = editor;
        _links = links;
        _presentWhen = presentWhen;
        _presence = presence;
    }

    /// <summary>
    /// The condition codes the "What happens" menu lists, in menu order. A current code outside
    /// this list still names the closed box but has no entry to pick it again.
    /// </summary>
    private static readonly short[] Offered = [1, 0, 2, 6, 8, 7, 3, 9];
    private MissionNames Names => _links.Names;
    private MissionLayout Layout => _index.Layout;

    public void Draw(int record)
    {
        // The record is matched against each objective's Index rather than its list position; an
        // unknown record draws nothing.
        var item = Layout.Objectives.FirstOrDefault(objective => objective.Index == record);
        if (item is null)
        {
            return;
        }

        var objective = item.Fields;
        // Locking disables every editing control here, but not Delete, which has its own reason
        // check.
        var locked = _editor.WhyFixed(record) is not null;
        var mandatory = objective.Required == 1;
        var name = Names.Objective(item);

        // The role is the first thing the row says.
        ImGui.TextUnformatted(mandatory ? "Win condition" : "Lose condition");
        if (name.Number is { } number)
        {
            ImGui.SameLine(0, ImGui.GetStyle().ItemInnerSpacing.X);
            ImGui.TextDisabled(number);
        }
        EditorText.Wrapped(name.Text);
        _presentWhen.Draw(_presence.ObjectiveTarget(record));
        ImGui.Separator();

        DrawRole(record, mandatory, locked);
        DrawWho(record, objective, locked);
        DrawWhat(record, objective, locked);

        // Only the route condition has a route to choose.
        if (objective.ConditionCode == 0)
        {
            DrawRoute(record, objective, locked);
        }

        DrawText(record, mandatory, locked);
        DrawWrites(record, objective, locked);
        DrawDelete(record);
        EditorText.Reason(_editor.Failure);
    }

    private void DrawRole(int record, bool mandatory, bool locked)
    {
        Label("Role");
        ImGui.BeginDisabled(locked);
        // A closed box carries the current choice's note as its tooltip; an open one puts a note
        // on each entry.
        if (!EditorText.BeginCombo("##role", Role(mandatory)))
        {
            EditorText.Tooltip(RoleNote(mandatory));
        }
        else
        {
            foreach (var option in new[] { true, false })
            {
                // Picking the entry already in force sends no request.
                if (ImGui.Selectable(Role(option), option == mandatory) && option != mandatory)
                {
                    _editor.RequestRequired(record, option);
                }
                EditorText.Tooltip(RoleNote(option));
            }
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();
    }

    private static string RoleNote(bool mandatory) => mandatory
        ? "The mission is won once every win condition holds, no lose condition does, and no enemy nearby is aware of the player."
        : "The mission is lost once this holds and no enemy nearby is aware of the player.";

    private static string Role(bool mandatory) => mandatory ? "Must happen (win condition)" : "Must not happen (lose condition)";

    /// <summary>
    /// Who the condition is asked of: a group, a Herc, or a structure or ground vehicle, with a link to its row beneath the menu.
    /// </summary>
    private void DrawWho(int record, MissionObjective58 fields, bool locked)
    {
        ImGui.Spacing();
        Label("Who");
        ImGui.BeginDisabled(locked);
        var box = NameText.BeginCombo("##who", Names.Subject(fields.SubjectKind, fields.SubjectRef));
        if (box)
        {
            Heading("Groups");
            foreach (var group in _index.Groups)
            {
                Choice(record, fields, 0, group.Guid, Names.Group(group.Guid));
            }

            Heading("Hercs");
            foreach (var entry in Layout.Entries(MechRow))
            {
                Choice(record, fields, 1, entry.Guid, Names.Object(new ObjectKey(MechRow, entry.Guid)));
            }

            Heading("Structures and ground vehicles");
            foreach (var entry in Layout.Entries(BaseRow))
            {
                Choice(record, fields, 3, entry.Guid, Names.Object(new ObjectKey(BaseRow, entry.Guid)));
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        // The subject's own row, beneath the menu; a subject of a kind with no key gets a note instead.
        if (fields.SubjectKind == 0)
        {
            _links.LayoutGroup(fields.SubjectRef);
            return;
        }

        if (MissionIndex.SubjectKey(fields.SubjectKind, fields.SubjectRef) is { } subject)
        {
            _links.Object(subject);
            return;
        }

        EditorText.Note($"An unknown kind of subject ({fields.SubjectKind}), which the mission has no test for: it answers as the " +
                        $"objective before it does.");
    }

    /// <summary>
    /// A header above one of "Who"'s lists, set off by a rule.
    /// </summary>
    private static void Heading(string text)
    {
        ImGui.Separator();
        ImGui.TextDisabled(text);
    }

    private void Choice(int record, MissionObjective58 fields, short kind, short guid, RecordName name)
    {
        // Both kind and guid must match, since the same guid can appear under more than one kind.
        var selected = fields.SubjectKind == kind && fields.SubjectRef == guid;
        // The id pairs kind and guid so ImGui keeps entries apart when two subjects share a name.
        if (NameText.Selectable(name, $"{kind}.{guid}", selected) && !selected)
        {
            _editor.RequestSubject(record, kind, guid);
        }
    }

    /// <summary>
    /// What has to happen for the condition to come true: one menu of the offered conditions, each named by whether it is asked of a group or of anything else.
    /// </summary>
    private void DrawWhat(int record, MissionObjective58 fields, bool locked)
    {
        var group = fields.SubjectKind == 0;
        var current = fields.ConditionCode;

        Label("What happens");
        ImGui.BeginDisabled(locked);
        if (!EditorText.BeginCombo("##what", MissionText.ObjectiveChoice(current, group)))
        {
            EditorText.Tooltip(ObjectiveNote(current, group));
        }
        else
        {
            foreach (var choice in Offered)
            {
                var option = MissionText.ObjectiveChoice(choice, group);
                // Selection is judged by the displayed text rather than the code, so any entry
                // reading the same as the current one counts as selected and sends no request.
                var selected = option == MissionText.ObjectiveChoice(current, group);
                if (ImGui.Selectable(option, selected) && !selected)
                {
                    _editor.RequestCondition(record, choice);
                }
                EditorText.Tooltip(ObjectiveNote(choice, group));
            }
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();

        // Warns when the subject can't be destroyed, so the condition can never come true.
        if (MissionCheck.NeverWrittenOff(Layout, fields, id => Names.Types.IsInvulnerable(id) == true))
        {
            EditorText.Problem(group
                ? "This can never come true: the group holds a structure that can't be destroyed, and a Cybrid group is written off only once every member is destroyed or immobilized."
                : "This can never come true: the structure can't be destroyed.");
        }
    }

    /// <summary>What each offered condition does, with the clearing distances in metres.</summary>
    private static string ObjectiveNote(short code, bool group) => MissionText.ObjectiveNote(code, group, MissionText.Metres(ClearRange), MissionText.Metres(ClearTargetRange));

    /// <summary>
    /// The route the condition reads, chosen from the editor's route choices. The note under it names the group the condition is asked of and which of its orders is
    /// read, or says why the condition never comes true.
    /// </summary>
    private void DrawRoute(int record, MissionObjective58 fields, bool locked)
    {
        var choices = _editor.RouteChoices(record);

        Label("Route");
        // With no route choices the box is disabled but still names the current route.
        ImGui.BeginDisabled(locked || choices.Count == 0);
        // -1 means no route is set.
        var box = fields.RouteRef == -1 ? new RecordName("None", null) : Names.Route(fields.RouteRef);
        if (NameText.BeginCombo("##route", box))
        {
            foreach (var route in choices)
            {
                if (NameText.Selectable(Names.Route(route), $"route{route}", route == fields.RouteRef) && route != fields.RouteRef)
                {
                    _editor.RequestRoute(record, route);
                }
            }
            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        // A link to the route while it exists.
        if (fields.RouteRef != -1 && _index.Route(fields.RouteRef) is not null)
        {
            _links.LayoutRoute(fields.RouteRef);
        }

        // The group the condition is asked of, and which of its orders runs on this route.
        var asked = _index.SubjectGroup(fields);
        if (asked == -1)
        {
            EditorText.Note("No group places it, so this never comes true.");
            return;
        }

        // A negative slot means none of the group's orders is on this route.
        var slot = _index.SlotOnRoute(asked, fields.RouteRef);
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted("Asked of");
        ImGui.SameLine();
        _links.ShortLayoutGroup(asked);
        EditorText.Note(slot >= 0
            ? "It reads the group's " + MissionText.Ordinal(slot + 1) + " order, the first on this route."
            : choices.Count == 0
                ? "None of the group's orders has a route, so this never comes true."
                : "None of the group's orders is on this route, so this never comes true.");
    }

    /// <summary>
    /// The status alert text the objective gives, one field per line. Only a win condition shows it, so the fields are disabled for a lose condition.
    /// </summary>
    private void DrawText(int record, bool mandatory, bool locked)
    {
        ImGui.Separator();
        ImGui.TextUnformatted("Status alert text:");
        if (!mandatory)
        {
            EditorText.Note("Never shown for a lose condition.");
        }
        else
        {
            EditorText.Note("Shown in the status alert when the player presses Q, while this is the first win condition in the list not yet met, no lose condition holds and no enemy nearby is aware of the player; up to its first empty line.");
        }

        var lines = _editor.FailureLines(record);
        if (lines.Count == 0)
        {
            // The give-text reason is only asked for while unlocked. A lose condition also gets a
            // disabled button, whatever the note says.
            var note = locked ? null : _editor.WhyNoGiveText(record);
            ImGui.BeginDisabled(locked || !mandatory || note is not null);
            if (ImGui.Button("Add status alert text"))
            {
                _editor.RequestGiveText(record);
            }

            ImGui.EndDisabled();
            EditorText.Reason(note);
            return;
        }

        ImGui.BeginDisabled(locked || !mandatory);
        for (var i = 0; i < lines.Count; i++)
        {
            // A null line is one the mission's text does not hold. It is reported and skipped, so
            // i still matches the line's slot in the request.
            if (lines[i] is not { } text)
            {
                EditorText.Note($"Line {i + 1}: not in the mission's text.");
                continue;
            }

            // The id holds both record and line, keeping each line's field separate across
            // objectives.
            if (_lines.Draw($"##alert{i}", $"{record}.{i}", text) is { } replacement)
            {
                _editor.RequestText(record, i, replacement);
            }
        }

        ImGui.EndDisabled();
    }

    /// <summary>
    /// The campaign variables the objective sets the first time it comes true, up to the first unused pair.
    /// </summary>
    private void DrawWrites(int record, MissionObjective58 fields, bool locked)
    {
        ImGui.Separator();
        // Only the leading run of used pairs is shown; a pair with both fields -1 ends it. With
        // pairs (5,1), (-1,-1), (7,2) only the first is listed. Because it is a prefix, a slot
        // from the writes panel is also the pair's index in Pairs.
        var pairs = fields.Pairs.TakeWhile(pair => pair.CounterRef != -1 || pair.Op != -1);
        // The add-pair reason is only asked for while unlocked; when locked the panel gets null
        // and is disabled through the locked flag instead.
        WriteRequest? request = _writes.Draw("The first time it comes true, sets campaign variables", WriteLayer.Objective, pairs.Select(pair => (pair.CounterRef, pair.Op)).ToList(), _editor.Source, locked, locked ? null : _editor.WhyNoAddPair(record));
        switch (request)
        {
            case SetWriteRequest set:
                _editor.RequestPair(record, set.Slot, set.Variable, set.Op);
                break;
            case AddWriteRequest:
                _editor.RequestAddPair(record);
                break;
            case RemoveWriteRequest remove:
                _editor.RequestRemovePair(record, remove.Slot);
                break;
        }
    }

    private void DrawDelete(int record)
    {
        ImGui.Separator();
        var note = _editor.WhyNoDelete(record);
        // Only a delete reason disables the button; the lock does not.
        ImGui.BeginDisabled(note is not null);
        if (ImGui.Button("Delete"))
        {
            _editor.RequestDelete(record);
        }

        ImGui.EndDisabled();
        EditorText.Reason(note, "Cannot be deleted: ");
    }

    private static void Label(string text)
    {
        ImGui.AlignTextToFramePadding();
        ImGui.TextUnformatted(text);
        // The label column is at least 90 scaled pixels, widened to fit "What happens", the
        // longest label, plus spacing, so every control starts at the same x.
        ImGui.SameLine(MathF.Max(ScaledImGui.Scaled(90f), ImGui.CalcTextSize("What happens").X + ImGui.GetStyle().ItemSpacing.X));
        // A width of -1 makes the next control fill the rest of the row.
        ImGui.SetNextItemWidth(-1f);
    }
}
