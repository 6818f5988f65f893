/*
 * Draws one trigger (a MissionAction82 row) with ImGui, either as a collapsed summary or as its
 * editable fields. Values are read fresh each frame through the index's layout and the editor's
 * source document. Every edit goes out as a Request call on ActionEditor, which also answers why a
 * change is refused. The expanded view branches on whether the trigger has any filled area slot:
 * with areas it edits who fires it and where, and without them it lists the countdowns and objects
 * that fire it. The "then" part is handed to TriggerThenList. Each Begin/Push call is paired with
 * its End/Pop on every path.
 */
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

// Collapsed, a trigger is one summary line; expanded, it is the selected trigger's fields.
//
// "Add an area" asks with -1 as "no area chosen".
internal sealed class TriggerView(
    MissionIndex index, ActionEditor editor, SelectionState selection, PanelLinks links, TriggerMessages messages
)
{
    /// <summary>
    /// The row a group trigger's target names: the mission's group list.
    /// </summary>
    private const int MissionGroupRow = 16;

    /// <summary>
    /// The constructor parameters are kept as fields, and the same index, editor and links are
    /// shared with the TriggerThenList that draws the trigger's outcomes.
    /// </summary>
    private readonly MissionIndex _index = index;
    private readonly ActionEditor _editor = editor;
    private readonly SelectionState _selection = selection;
    private readonly PanelLinks _links = links;
    private readonly TriggerThenList _then = new(index, editor, links, messages);

    /// <summary>
    /// Source is read through ActionEditing and TimerEditing helpers, while Layout serves typed
    /// entry lookups; both are re-read on every call.
    /// </summary>
    private MissionDocument Source => _editor.Source;
    private MissionLayout Layout => _index.Layout;
    private MissionNames Names => _links.Names;

    /// <summary>Expanded: who fires it, where, and what it does.</summary>
    public void Draw(short guid)
    {
        // A guid with no MissionAction82 entry draws nothing at all, so the caller may pass a
        // stale selection safely.
        var fields = Layout.Entry<MissionAction82>(guid)?.Fields;
        if (fields == null)
        {
            return;
        }

        // Any reason from WhyFixed locks the editing widgets; the links, the delete section and
        // the advanced header still draw.
        var locked = _editor.WhyFixed(guid) != null;

        var head = Names.Trigger(guid);
        EditorText.Wrapped(head.Text);
        if (head.Number is { } number)
        {
            ImGui.TextDisabled(number);
        }

        ImGui.Separator();

        // With at least one filled area the trigger is edited as an area trigger; otherwise the
        // view explains what else fires it and offers only adding an area.
        if (FilledAreas(guid).Count > 0)
        {
            DrawWho(guid, fields, locked);
            DrawAreas(guid, locked);
            DrawFiredBy(guid);
        }
        else
        {
            DrawFiredWithoutArea(guid, locked);
        }

        ImGui.Separator();

        _then.Draw(guid, fields, locked);

        DrawDelete(guid);
        // The editor's last failure is shown below the delete row, with an empty prefix.
        EditorText.Reason(_editor.Failure, "");
        DrawAdvanced(guid, fields);
    }

    /// <summary>
    /// Collapsed: one line -- the trigger's name (plain when selected, else a link), then what
    /// fires it and what it does.
    /// </summary>
    public void DrawSummary(short guid)
    {
        var fields = Layout.Entry<MissionAction82>(guid)?.Fields;
        if (fields == null)
        {
            return;
        }

        ImGui.AlignTextToFramePadding();
        if (_selection.Is(new ActionSelection(guid)))
        {
            NameText.Draw(Names.Trigger(guid), 0f);
        }
        else
        {
            _links.Trigger(guid, 0f);
        }

        ImGui.Indent();

        EditorText.Wrapped("Fires when " + MissionText.TriggerSubject(fields.Type) + " enters:");
        // Only types whose TargetRow is non-null name a target, so only those get a target link in
        // the summary.
        if (TargetRow(fields.Type) != null)
        {
            DrawTargetLink(guid, fields.Type);
        }

        foreach (var area in FilledAreas(guid))
        {
            // Scoping each link by the area's guid keeps the widget IDs of the listed areas apart.
            ImGui.PushID(area);
            _links.LayoutArea(area);
            ImGui.PopID();
        }

        DrawFiredBy(guid);

        _then.DrawSummary(guid, fields);

        ImGui.Unindent();
    }

    /// <summary>Fires when: -- who sets it off, and the target where the type names one.</summary>
    private void DrawWho(short guid, MissionAction82 fields, bool locked)
    {
        ImGui.Text("Fires when:");
        ImGui.SetNextItemWidth(-1f);
        ImGui.BeginDisabled(locked);
        if (EditorText.BeginCombo("##who", MissionText.TriggerWho(fields.Type)))
        {
            // Types 0 through 10 are offered, 11 in all; the current type is never asked about,
            // and other types are disabled when WhyNoType returns a reason.
            for (short type = 0; type <= 10; type++)
            {
                var why = type == fields.Type ? null : _editor.WhyNoType(guid, type);
                var flags = why == null ? ImGuiSelectableFlags.None : ImGuiSelectableFlags.Disabled;

                // Clicking the type already set sends nothing; only a different type reaches
                // RequestType.
                if (ImGui.Selectable(MissionText.TriggerWho(type), type == fields.Type, flags) && type != fields.Type)
                {
                    _editor.RequestType(guid, type);
                }

                // AllowWhenDisabled is needed because a disabled selectable would otherwise never
                // report a hover, and the refusal reason would stay hidden.
                if (why != null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
                {
                    ImGui.SetTooltip(why);
                }
            }

            ImGui.EndCombo();
        }

        // EndDisabled sits outside the combo's if, so it balances BeginDisabled whether or not the
        // combo opened this frame.
        ImGui.EndDisabled();

        DrawTarget(guid, fields.Type, locked);

        // Types 2 to 6 inclusive get the note about groups that have not yet arrived.
        if (fields.Type is >= 2 and <= 6)
        {
            EditorText.Note("A group still waiting to arrive is not tested.");
        }
    }

    /// <summary>What the trigger aims at, picked from its target row.</summary>
    private void DrawTarget(short guid, short type, bool locked)
    {
        if (TargetRow(type) is not { } row)
        {
            return;
        }

        // A target of -1 means none is set and shows a placeholder preview; otherwise the preview
        // is the name found among the row's options.
        var target = ActionEditing.Target(Source, guid);
        var options = Targets(row);
        var preview = target == -1
            ? new RecordName("No target chosen", null)
            : options.FirstOrDefault(choice => choice.Guid == target).Name;

        ImGui.SetNextItemWidth(-1f);
        ImGui.BeginDisabled(locked);
        if (NameText.BeginCombo("##target", preview))
        {
            foreach (var (guidChoice, name) in options)
            {
                if (NameText.Selectable(name, $"target{guidChoice}", guidChoice == target) && guidChoice != target)
                {
                    _editor.RequestTarget(guid, guidChoice);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        if (target == -1)
        {
            EditorText.Emphasis("No target chosen.");
        }
        else
        {
            DrawTargetLink(guid, type);
        }
    }

    /// <summary>The trigger's target as a link into its own row.</summary>
    private void DrawTargetLink(short guid, short type)
    {
        var target = ActionEditing.Target(Source, guid);
        if (target == -1 || TargetRow(type) is not { } row)
        {
            return;
        }

        // A target in the group row links to the group itself; a target in any other row links to
        // the object at that row and guid.
        if (row == MissionGroupRow)
        {
            _links.LayoutGroup(target);
            return;
        }

        _links.Object(new ObjectKey(row, target));
    }

    /// <summary>
    /// The layout row a trigger's target names: its object for the character triggers, the
    /// mission's group list for a group trigger.
    /// </summary>
    private static int? TargetRow(short type)
    {
        // The target block is shifted by 5 to give a layout row, so a block of 11 yields row 16,
        // the group row; a type with no block has no target row.
        return ActionEditing.TargetBlock(type) is { } block ? block + 5 : null;
    }

    /// <summary>A layout row's objects with the shared name readings.</summary>
    private IReadOnlyList<(short Guid, RecordName Name)> Targets(int row)
    {
        if (row == MissionGroupRow)
        {
            // The group row lists the index's groups rather than the layout entries of row 16.
            return [.. _index.Groups.Select(group => (group.Guid, Names.Group(group.Guid)))];
        }

        return [.. Layout.Entries(row).Select(entry => (entry.Guid, Names.Object(new ObjectKey(row, entry.Guid))))];
    }

    /// <summary>The filled areas, each with a picker and a remove button, then a picker to add one.</summary>
    private void DrawAreas(short guid, bool locked)
    {
        ImGui.Text("enters one of these areas:");
        ImGui.Indent();

        var areas = FilledAreas(guid);
        // Widget IDs and the Request calls use the slot position i, not the area guid, so two
        // slots holding the same area stay distinct.
        for (var i = 0; i < areas.Count; i++)
        {
            var area = areas[i];
            ImGui.PushID($"area{i}");
            ImGui.BeginDisabled(locked);
            ImGui.SetNextItemWidth(170f.Scaled());

            // AreaCombo returns null unless an entry was clicked, and picking the area the slot
            // already holds sends no request.
            if (AreaCombo("##area", Names.Area(area)) is { } picked && picked != area)
            {
                _editor.RequestArea(guid, i, picked);
            }

            ImGui.SameLine();
            if (ImGui.SmallButton("Remove"))
            {
                _editor.RequestRemoveArea(guid, i);
            }

            ImGui.EndDisabled();
            _links.LayoutArea(area);
            ImGui.PopID();
        }

        DrawAddArea(guid, locked);

        ImGui.Unindent();
    }

    /// <summary>Empty slots are invisible to play, so this is how an area is added at all.</summary>
    private void DrawAddArea(short guid, bool locked)
    {
        // Asking before any pick lets the whole add combo be disabled when adding is refused, with
        // the reason drawn beneath it.
        var why = _editor.WhyNoAddArea(guid, -1);
        ImGui.BeginDisabled(locked || why != null);
        ImGui.SetNextItemWidth(170f.Scaled());
        // Any pick here adds a new slot; there is no current value to compare against.
        if (AreaCombo("##addarea", new RecordName("Add an area"))
                is { } picked)
        {
            _editor.RequestAddArea(guid, picked);
        }

        ImGui.EndDisabled();
        EditorText.Reason(why, "");
    }

    /// <summary>No area: the "Fires when" is what fires it instead.</summary>
    private void DrawFiredWithoutArea(short guid, bool locked)
    {
        ImGui.Text("Fires when:");
        ImGui.Indent();

        // Countdowns without a timer entry in the layout are skipped rather than drawn.
        var links = _index.Links(guid);
        foreach (var guidCountdown in links.FiringCountdowns)
        {
            var timer = Layout.Entry<ActionTimer30>(guidCountdown)?.Fields;
            if (timer == null)
            {
                continue;
            }

            ImGui.PushID($"firing{guidCountdown}");
            // A countdown started by a trigger runs from that trigger firing, otherwise from the
            // mission starting.
            var delay = MissionText.Duration(timer.Delay);
            // The pattern binds the starting trigger and tests it in one step; for example, a
            // start of 12 reads "[delay] after [trigger 12] fires," while -1 falls to the
            // mission-start wording.
            if (TimerEditing.Start(Source, guidCountdown) is var stops and not -1)
            {
                ImGui.TextUnformatted(delay + " after");
                ImGui.SameLine();
                // The link is given AfterRoom of the same text that EditorText.After then draws,
                // so both calls must use the same string.
                _links.Trigger(stops, EditorText.AfterRoom(" fires,"));
                EditorText.After(" fires,");
            }
            else
            {
                EditorText.Wrapped(delay + " after the mission starts,");
            }

            ImGui.Indent();
            ImGui.TextUnformatted("when");
            ImGui.SameLine();
            _links.Countdown(guidCountdown, EditorText.AfterRoom(" runs out"));
            EditorText.After(" runs out");
            ImGui.Unindent();
            ImGui.PopID();
        }

        // Engaged objects are listed before defeated ones; putting the verb in the ID keeps an
        // object that appears in both lists from sharing a widget ID.
        foreach (var (key, verb) in links.Engaged.Select(key => (key, "engaged"))
                     .Concat(links.Defeated.Select(key => (key, "defeated"))))
        {
            ImGui.PushID($"{verb}{key.Row}.{key.Guid}");
            _links.Object(key, EditorText.AfterRoom(" is " + verb));
            EditorText.After(" is " + verb);
            ImGui.PopID();
        }

        // FiredOtherwise is false when there are no firing countdowns and no engaged or defeated
        // objects, so with no area the trigger has no source and a hint is shown.
        if (!links.FiredOtherwise)
        {
            EditorText.Emphasis(
                "Nothing fires it. Add an area below, add it to a countdown's \"When it runs out, fires\", "
                    + "or pick it as an object's \"When engaged, fires\" or \"When defeated, fires\"."
            );
        }

        ImGui.Spacing();
        DrawAddArea(guid, locked);
        EditorText.Note("With an area, it also fires when someone enters it, and \"Fires when\" then chooses who.");
        ImGui.Unindent();
    }

    /// <summary>The areas the mission holds a record for, in slot order, up to the first empty slot.</summary>
    private IReadOnlyList<short> FilledAreas(short guid)
    {
        // Only the prefix up to the first empty slot is kept, so a filled slot after a gap is not
        // shown; if FilledAreas returns 2 for four slots, the first two are listed.
        var slots = ActionEditing.Areas(Source, guid);
        return [.. slots.Take(ActionEditing.FilledAreas(slots))];
    }

    /// <summary>A combo of the mission's areas, named by the shared reading.</summary>
    private short? AreaCombo(string id, RecordName preview)
    {
        short? picked = null;

        // Nothing in the list is drawn as selected, and picked stays null unless an entry is
        // clicked this frame.
        if (NameText.BeginCombo(id, preview))
        {
            foreach (var area in Layout.Entries<TriggerArea12>())
            {
                if (NameText.Selectable(Names.Area(area.Guid), $"area{area.Guid}", false))
                {
                    picked = area.Guid;
                }
            }

            ImGui.EndCombo();
        }

        return picked;
    }

    /// <summary>
    /// What fires this besides its area: countdowns running out, objects engaged or defeated.
    /// </summary>
    private void DrawFiredBy(short guid)
    {
        var links = _index.Links(guid);
        // This reads the same links as the no-area view, phrased as extra sources beside the
        // areas, and draws nothing when there are none.
        if (!links.FiredOtherwise)
        {
            return;
        }

        ImGui.Spacing();
        ImGui.Text("Also fired by:");
        ImGui.Indent();

        foreach (var guidCountdown in links.FiringCountdowns)
        {
            ImGui.PushID($"firing{guidCountdown}");
            _links.Countdown(guidCountdown, EditorText.AfterRoom(", when it runs out"));
            EditorText.After(", when it runs out");
            ImGui.PopID();
        }

        foreach (var (key, verb) in links.Engaged.Select(key => (key, "engaged"))
                     .Concat(links.Defeated.Select(key => (key, "defeated"))))
        {
            ImGui.PushID($"{verb}{key.Row}.{key.Guid}");
            _links.Object(key, EditorText.AfterRoom(", when " + verb));
            EditorText.After(", when " + verb);
            ImGui.PopID();
        }

        ImGui.Unindent();
    }

    /// <summary>
    /// Delete, or what refuses it: the records that reference the trigger, or the reason it is fixed.
    /// </summary>
    private void DrawDelete(short guid)
    {
        ImGui.Separator();

        // The checks run in order: no blockers gives the Delete button, a fixed reason is shown
        // alone, and otherwise every referencing record is listed.
        var blockers = _editor.BlockersOf(guid);
        if (blockers.None)
        {
            if (ImGui.Button("Delete"))
            {
                _editor.RequestDelete(guid);
            }

            return;
        }

        if (blockers.Fixed is { } firm)
        {
            EditorText.Reason(firm, "Cannot be deleted: ");
            return;
        }

        ImGui.PushID("delete");
        EditorText.Wrapped("Cannot be deleted while these reference it:");

        foreach (var groupCountdown in blockers.Countdowns)
        {
            ImGui.PushID($"countdown{groupCountdown}");
            _links.Countdown(groupCountdown);
            ImGui.PopID();
        }

        foreach (var guidGroup in blockers.Groups)
        {
            ImGui.PushID($"group{guidGroup}");
            _links.ShortLayoutGroup(guidGroup);
            ImGui.PopID();
        }

        foreach (var key in blockers.Objects)
        {
            ImGui.PushID($"object{key.Row}.{key.Guid}");
            _links.Object(key);
            ImGui.PopID();
        }

        foreach (var ends in blockers.Orders)
        {
            ImGui.PushID($"order{ends.Group}.{ends.Slot}");
            var group = Names.GroupBrief(ends.Group);
            // Order slots count from 0, so slot 0 is named with Ordinal(1), and the link selects
            // the group that runs the order.
            _links.Link(group with { Text = MissionText.Ordinal(ends.Slot + 1) + " order of " + group.Text },
                new GroupSelection(ends.Group));
            ImGui.PopID();
        }

        // Templates and unrun orders have no record to link to, so only their count is given, in
        // singular or plural.
        if (blockers.Templates > 0)
        {
            ImGui.TextWrapped(
                blockers.Templates == 1
                    ? "1 template of a random table"
                    : $"{blockers.Templates} templates of random tables"
            );
        }

        if (blockers.UnrunOrders > 0)
        {
            ImGui.TextWrapped(
                blockers.UnrunOrders == 1
                    ? "1 order no group runs"
                    : $"{blockers.UnrunOrders} orders no group runs"
            );
        }

        ImGui.PopID();
    }

    /// <summary>
    /// Leftover text and the message reference, under a collapsed "Advanced" header.
    /// </summary>
    private void DrawAdvanced(short guid, MissionAction82 fields)
    {
        // TextRefs are filtered of -1 and de-duplicated; the header is skipped entirely when there
        // is no leftover text and the message id is negative.
        var leftover = fields.TextRefs.Where(id => id != -1).Distinct().ToList();
        var message = ActionEditing.Message(Source, guid);
        if (leftover.Count == 0 && message < 0)
        {
            return;
        }

        if (!ImGui.CollapsingHeader("Advanced"))
        {
            return;
        }

        foreach (var id in leftover)
        {
            // A text id the layout cannot resolve is still listed by its number.
            EditorText.Wrapped("Leftover text (no effect in play): " + (Layout.Line(id)?.Text ?? $"text {id}, not in the mission's text"));
        }

        if (message >= 0)
        {
            // The message's file name comes from TriggerMessages, using the training number read
            // from the layout.
            EditorText.Wrapped($"Message: id {message} in str\\{TriggerMessages.FileName(TriggerMessages.TrainingNumber(Layout))}");
        }
    }
}
