using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// One target's "Present when" box. It draws the rule that fixes the read:
/// "Always", campaign variable tests, or a percentage, either of those with
/// variable tests beside it. A non-editable one says why.
///
/// Asking resolves the request against the document's current read of the
/// box, so a request that already stands asks nothing.
/// </summary>
internal sealed class PresentWhenView
{
    private readonly PresenceEditor _editor;
    private readonly PanelLinks _links;

    // The mode being chosen but not yet asked about: "Only when ..." opens on
    // no variable tests, which on its own would be the wrong mode, so it is
    // shown until one is added rather than asked about as it changes.
    private PresenceTarget? _adding;

    // "In some loads..." opens at 50%.
    private const int NewPercent = 50;

    // A number field edited as its value rather than character by character:
    // InputText reads every character, so "1" was asked for at the "1" on
    // the way to "15", and a rebuild in between rewrote the draft from
    // history and took that digit back off it.
    private uint? _draftFor;
    private int _draft;

    // The searchable campaign variable list each variable test picks from.
    private readonly CampaignVariablePicker _picker = new CampaignVariablePicker();

    public PresentWhenView(PresenceEditor editor, PanelLinks links)
    {
        _editor = editor;
        _links = links;
    }

    public void Draw(PresenceTarget? target)
    {
        if (target is null)
        {
            return;
        }

        MissionDocument document = _editor.Source;
        IReadOnlyList<PresenceRecord> records = RecordConditions.Records(document, target);

        // A target with no records shows no box.
        if (records.Count == 0)
        {
            return;
        }

        ImGui.PushID("presentWhen");

        PresenceReading reading = PresenceRules.Read(document, target);
        // The editor's reason is preferred over the one the reading gives.
        string? why = _editor.WhyFixed(target) ?? reading.WhyFixed;

        // What the box says first: the rule in words.
        EditorText.Emphasis(PresenceSentences.Presence(reading.Rule));

        // Editable: the clauses. Otherwise a notice of why it is not.
        if (why is null)
        {
            DrawClauses(target, reading.Rule);
        }
        else if (why == "The squad is built from group 0's members, so its presence is not set here."
            || (target == PresenceTarget.OrderSlot(target.Group, 0)
                    && why == GroupOrders.WhyNeedsFirstOrder(document, target.Group)))
        {
            // These two reasons appear only as a tooltip; any other reason is printed in full.
            EditorText.Tooltip(why);
        }
        else
        {
            EditorText.Reason(why);
        }

        DrawOutsideCampaign(reading.Rule);
        DrawVariations(document, target);

        // -1 reads as "always"; when every record is at -1, there is no absence to describe.
        if (records.Any(record => record.Condition != -1))
        {
            // The first order has no order before it.
            if (target.Slot > 0)
            {
                EditorText.Note("Where it is absent, the group stops at the order before it.");
            }

            DrawLosers(target);
        }

        // A refused change, said under the box it was about.
        if (_editor.FailureFor == target)
        {
            EditorText.Reason(_editor.Failure);
        }

        DrawAdvanced(document, target, records);

        ImGui.PopID();
    }

    /// <summary>
    /// The mode's clauses under the box: first any variable tests, then a
    /// percentage test beside them, then the buttons that ask for another
    /// test or start the percentage one.
    /// </summary>
    private void DrawClauses(PresenceTarget target, PresenceRule rule)
    {
        bool adding = _adding == target;
        // Variable tests decide the mode before a percentage does, so a rule with both shows as
        // mode 1, with its percentage clause under the tests. A pending new test also counts as
        // mode 1.
        int mode = (rule.Variables.Count > 0 || adding) ? 1
            : (rule.Chance is not null) ? 2 : 0;

        ImGui.SetNextItemWidth(-1);

        if (EditorText.BeginCombo("##present", Modes[mode]))
        {
            // Choosing the mode already shown asks nothing.
            if (ImGui.Selectable(Modes[0], mode == 0) && mode != 0)
            {
                _adding = null;
                Ask(target, rule, PresenceRule.Always);
            }

            if (ImGui.Selectable(Modes[1], mode == 1) && mode != 1)
            {
                // This only opens the new-test row; nothing is asked until a variable is picked.
                _adding = target;
            }

            if (ImGui.Selectable(Modes[2], mode == 2) && mode != 2)
            {
                // Switching to a percentage drops every variable test and keeps an existing
                // percentage, else starts at 50%.
                _adding = null;
                Ask(target, rule, new PresenceRule([], rule.Chance ?? ChanceClause.OfPercent(NewPercent)));
            }

            ImGui.EndCombo();
        }

        for (int index = 0; index < rule.Variables.Count; index++)
        {
            // Gives each test's fields and Remove button their own IDs, and so their own number
            // drafts.
            ImGui.PushID(index);
            DrawVariable(target, rule, index);
            ImGui.PopID();
        }

        if (adding)
        {
            DrawNewVariable(target, rule);
        }

        if (rule.Chance is { } chance)
        {
            DrawChance(target, rule, chance);
        }

        // "Always" has no clauses to add to.
        if (mode == 0)
        {
            return;
        }

        // Hidden while a new test is already open, so each view has at most one pending test.
        if (!adding && ImGui.Button("And also when..."))
        {
            _adding = target;
        }

        if (rule.Chance is null && mode == 1)
        {
            if (!adding)
            {
                // Sits beside "And also when..." only when that button was drawn.
                ImGui.SameLine();
            }

            var withChance = rule.WithChance(ChanceClause.OfPercent(NewPercent));

            // The percentage is only offered beside at least one variable test.
            ImGui.BeginDisabled(rule.Variables.Count == 0);

            if (ImGui.Button("And only in some loads..."))
            {
                Ask(target, rule, withChance);
            }

            ImGui.EndDisabled();
        }
    }

    /// <summary>One variable test: a campaign variable and then either a
    /// meaning or an open test.</summary>
    private void DrawVariable(PresenceTarget target, PresenceRule rule, int index)
    {
        VariableClause clause = rule.Variables[index];

        if (index > 0)
        {
            EditorText.Note("and");
        }

        short? variable = _picker.Draw("##variable", clause.Variable, _editor.Source, forWrite: false, -1);

        if (variable is { } chosen && chosen != clause.Variable)
        {
            Ask(target, rule, rule.WithVariable(index, clause with { Variable = chosen }));
        }

        // Keeps room for the Remove button and the two gaps around the middle control.
        float buttons = ImGui.CalcTextSize("Remove").X + (ImGui.GetStyle().FramePadding.X * 2);
        float width = ImGui.GetContentRegionAvail().X - buttons - (ImGui.GetStyle().ItemSpacing.X * 2);

        VariableMeaning? meaning = CampaignVariableLabels.MeaningOf(clause, atDebrief: false);

        if (meaning is not null)
        {
            // One gap wider than width, because the test row's two parts together take width plus
            // the gap between them, so Remove lines up in both kinds of row. With width 200 and
            // spacing 8, the meaning takes 208, and the test takes 110 + 8 + 90.
            ImGui.SetNextItemWidth(width + ImGui.GetStyle().ItemSpacing.X);

            DrawMeaning(target, rule, index, meaning);
        }
        else
        {
            DrawTest(target, rule, index, width);
        }

        ImGui.SameLine();

        PresenceRule withoutIt = rule.WithoutVariable(index);

        if (ImGui.Button("Remove"))
        {
            Ask(target, rule, withoutIt);
        }
    }

    /// <summary>
    /// A variable's meanings as a drop list: choosing one sets the operator
    /// and the value it names, so the test never reads a number.
    /// </summary>
    private void DrawMeaning(PresenceTarget target, PresenceRule rule, int index, VariableMeaning current)
    {
        VariableClause clause = rule.Variables[index];

        if (!EditorText.BeginCombo("##meaning", current.Name))
        {
            return;
        }

        foreach (VariableMeaning meaning in CampaignVariableLabels.Meanings(clause.Variable, false))
        {
            if (ImGui.Selectable(meaning.Name, meaning == current) && meaning != current)
            {
                Ask(
                    target,
                    rule,
                    rule.WithVariable(index, clause with { Operator = meaning.Operator, Value = meaning.Operand }));
            }
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// A test a variable has no meaning for: an operator and a number.
    /// </summary>
    private void DrawTest(PresenceTarget target, PresenceRule rule, int index, float width)
    {
        VariableClause clause = rule.Variables[index];

        ImGui.SetNextItemWidth(width * 0.55f);

        if (EditorText.BeginCombo("##operator", PresenceSentences.Operator(clause.Operator)))
        {
            foreach (short candidate in ConditionEditing.Operators)
            {
                if (ImGui.Selectable(PresenceSentences.Operator(candidate), candidate == clause.Operator)
                    && candidate != clause.Operator)
                {
                    Ask(target, rule, rule.WithVariable(index, clause with { Operator = candidate }));
                }
            }

            ImGui.EndCombo();
        }

        ImGui.SameLine();
        ImGui.SetNextItemWidth(width * 0.45f);

        // Bounded to the short range, so the cast below cannot overflow.
        if (Number("value", clause.Value, short.MinValue, short.MaxValue) is { } value
            && value != clause.Value)
        {
            Ask(target, rule, rule.WithVariable(index, clause with { Value = (short)value }));
        }
    }

    /// <summary>
    /// The mode's new variable test before it is asked about: picking a
    /// campaign variable adds it.
    /// </summary>
    private void DrawNewVariable(PresenceTarget target, PresenceRule rule)
    {
        ImGui.PushID("adding");

        if (rule.Variables.Count > 0)
        {
            EditorText.Note("and");
        }

        if (_picker.Draw("##variable", null, _editor.Source, forWrite: false, -1) is short variable)
        {
            // Cleared before asking, so the new-test row closes whether or not the request goes
            // through.
            _adding = null;

            Ask(
                target,
                rule,
                rule.WithVariableAdded(new VariableClause(variable, 285, 0)));
        }

        if (ImGui.Button("Cancel"))
        {
            _adding = null;
        }

        ImGui.PopID();
    }

    /// <summary>
    /// The percentage clause: the share of loads the target is present in.
    /// </summary>
    private void DrawChance(PresenceTarget target, PresenceRule rule, ChanceClause chance)
    {
        ImGui.PushID("chance");

        if (rule.Variables.Count > 0)
        {
            EditorText.Note("and");
        }

        ImGui.AlignTextToFramePadding();
        ImGui.Text("In about");
        ImGui.SameLine();

        ImGui.SetNextItemWidth(Platform.ScaledImGui.Scaled(48));

        // 0 and 100 are not offered, so a percentage is always strictly between them. Number
        // already returns null when nothing changed, so there is no compare here.
        if (Number("percent", chance.Percent, 1, 99) is { } percent)
        {
            Ask(target, rule, rule.WithChance(ChanceClause.OfPercent(percent)));
        }

        ImGui.SameLine();
        ImGui.TextUnformatted("% of loads");

        ImGui.SameLine();

        PresenceRule withoutIt = rule.WithChance(null);

        if (ImGui.Button("Remove"))
        {
            Ask(target, rule, withoutIt);
        }

        ImGui.PopID();
    }

    /// <summary>
    /// A warning for a target whose absence leaves its group with no
    /// members, with a button that moves the target's "Present when" to its
    /// group instead.
    /// </summary>
    public void DrawGroupLeftEmpty(PresenceTarget target, short group)
    {
        MissionDocument document = _editor.Source;

        // Only a group that could be left empty gets the warning.
        if (target is null || !MissionCheck.EmptyUnless(document.Layout, group).HasValue)
        {
            return;
        }

        ImGui.PushID("leftEmpty");

        EditorText.Problem("Where it is absent, its group has no members, which the mission does not handle: a win"
            + " or lose condition, an order or a trigger that asks about the group can crash it or fire by"
            + " mistake.");

        string? moveWhy = _editor.WhyNoMoveToGroup(target, group);

        // The move is offered only when the editor gives no reason against it.
        ImGui.BeginDisabled(moveWhy is not null);

        if (ImGui.Button("Move \"Present when\" to its group"))
        {
            _editor.RequestMoveToGroup(target, group);
        }

        ImGui.EndDisabled();
        EditorText.Reason(moveWhy);

        ImGui.PopID();
    }

    /// <summary>
    /// The box's notice that the mission is not played through the campaign:
    /// there every campaign variable but the three random ones is 0, so a
    /// test that needs another value never holds.
    /// </summary>
    private void DrawOutsideCampaign(PresenceRule? rule)
    {
        // Shown only outside the campaign, and only for a non-random test that fails at 0. A test
        // that a variable equals 1 reads 0 there and never holds.
        if (rule is null
            || _editor.Campaign()
            || !rule.Variables.Any(clause => !CampaignVariableLabels.IsRandomNumber(clause.Variable)
                && !CampaignVariableLabels.Holds(clause, 0)))
        {
            return;
        }

        EditorText.Problem(
            "Never present in this mission: outside the campaign (a new mission, or a practice mission)"
            + " every campaign variable but the three random numbers is 0.");
    }

    /// <summary>
    /// The target's rule in each of the layout entry's versions whose records
    /// carry another condition, with the details those versions differ in.
    /// </summary>
    private static void DrawVariations(MissionDocument source, PresenceTarget target)
    {
        IReadOnlyList<short> conditions = RecordConditions.VariationConditions(source, target);

        if (conditions.Count == 0
            || source.Layout.Entry(target.Row, RecordConditions.GuidOf(source, target)) is not { } entry)
        {
            return;
        }

        foreach (short condition in conditions)
        {
            // The layout words the versions with this condition differ in.
            IEnumerable<int> words =
                from variation in entry.Variations
                where variation.Condition == condition
                from word in variation.Words
                select word;

            // -1 is no condition, read as "Always".
            PresenceRule rule = condition == -1
                ? PresenceRule.Always
                : PresenceRules.ReadCondition(source, condition).Rule;

            EditorText.Wrapped(
                PresenceSentences.Variation(entry.Row, RecordAspects.Of(entry.Row, words), rule));
        }

        EditorText.Note("An edit in this view does not change those details in those versions.");
    }

    /// <summary>
    /// The advanced section: the raw condition selection, the records or the
    /// chosen condition under it, and a note when the target picks from a
    /// random table.
    /// </summary>
    private void DrawAdvanced(MissionDocument source, PresenceTarget target, IReadOnlyList<PresenceRecord> records)
    {
        if (!ImGui.CollapsingHeader("Advanced"))
        {
            return;
        }

        ImGui.Indent();

        short? shared = RecordConditions.Shared(source, target);
        // Records holds at least one entry, since Draw returns before this when there are none.
        // When the records differ, the first one's condition is only what the list marks as
        // selected.
        short selected = shared ?? records[0].Condition;

        ImGui.SetNextItemWidth(-1);

        string preview = shared is null ? "(differs by record)" : Name(source, selected);

        // Only the editor's own reason locks the raw selection; a reason that comes from the
        // reading does not.
        ImGui.BeginDisabled(_editor.WhyFixed(target) is not null);

        if (EditorText.BeginCombo("##condition", preview))
        {
            if (ImGui.Selectable("Always", selected == -1)
                && selected != -1)
            {
                _editor.Request(target, -1);
            }

            foreach (short condition in RecordConditions.Choices(source))
            {
                if (ImGui.Selectable(Name(source, condition), condition == selected) && condition != selected)
                {
                    _editor.Request(target, condition);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        if (shared is null)
        {
            DrawRecords(source, records);
        }
        else if (selected != -1)
        {
            DrawChosen(source, selected);
        }

        if (RecordConditions.PicksFromRandomTable(source, target))
        {
            EditorText.Note("It picks from a random table, so where it is absent every later random table roll"
                + " comes out differently.");
        }

        ImGui.Unindent();
    }

    /// <summary>
    /// A link to the condition the selection names, or a note that the
    /// mission does not have it.
    /// </summary>
    private void DrawChosen(MissionDocument source, short condition)
    {
        if (ConditionEditing.IndexOf(source, condition) is null)
        {
            EditorText.Note("It references a condition the mission does not have, so it is never present.");
        }
        else
        {
            _links.Link($"Condition {condition}", new ConditionSelection(condition));
        }
    }

    /// <summary>
    /// Where the records carry different conditions, each record's own
    /// condition.
    /// </summary>
    private static void DrawRecords(MissionDocument source, IReadOnlyList<PresenceRecord> records)
    {
        for (int index = 0; index < records.Count; index++)
        {
            short record = records[index].Condition;

            ImGui.Text(record == -1
                ? $"Record {index + 1}: always"
                : $"Record {index + 1}: {Name(source, record, ' ')}");
        }

        EditorText.Note("Its records carry different conditions, so it is not set here: setting one alone could leave"
            + " another making a half-filled copy of it where the first is absent.");
    }

    /// <summary>
    /// The targets this one's absence takes down, laid out the way every
    /// other plain reference list is.
    /// </summary>
    private void DrawLosers(PresenceTarget target)
    {
        PresenceLosers? losers = _editor.LosersOf(target);

        if (losers is null || !losers.Any)
        {
            return;
        }

        ImGui.PushID("losers");
        EditorText.Note("Where it is absent, these lose their reference to it:");

        _links.References(losers.Names);

        foreach (short group in losers.MemberOf)
        {
            // A per-group ID, so the links drawn in this loop do not share one.
            ImGui.PushID($"member{group}");
            _links.ShortLayoutGroup(group, EditorText.AfterRoom(": member"));
            EditorText.After(": member");
            ImGui.PopID();
        }

        ImGui.PopID();
    }

    /// <summary>Asks for a new rule unless it already stands.</summary>
    private void Ask(PresenceTarget target, PresenceRule rule, PresenceRule wanted)
    {
        // Relies on PresenceRule comparing by value; a rule equal to the current one is not sent.
        if (!wanted.Equals(rule))
        {
            _editor.RequestRule(target, wanted);
        }
    }

    private static string Name(MissionDocument source, short condition, char separator = ':')
    {
        if (condition == -1)
        {
            return "Always";
        }

        string text = ConditionEditing.Describe(source.Mission, condition) ?? "missing";

        // Condition 4 gives "Condition 4: text" with ':' and "condition 4 (text)" with any other
        // separator. A condition with no description reads "missing".
        return separator == ':' ? $"Condition {condition}: {text}" : $"condition {condition} ({text})";
    }

    /// <summary>
    /// The box's three modes, in the order the combo lists them.
    /// </summary>
    private static readonly string[] Modes =
    [
        "Always",
        "Only when a campaign variable...",
        "In some loads...",
    ];

    /// <summary>
    /// Returns a number only once, when the field is left after an edit, clamped to min..max. It
    /// returns null while typing, when the field is untouched, or when the clamped value equals
    /// current. Typing 150 into the percent field gives 99, and typing 0 gives 1.
    /// </summary>
    private int? Number(string field, int current, int min, int max)
    {
        string id = $"##{field}";
        // The ID comes from the current ID stack, so the PushID calls around each clause keep two
        // fields of the same name apart. Only one field at a time holds a draft.
        uint serial = ImGui.GetID(id);

        // A draft only outlives the item it was typed into while some item is
        // active: after that the value is read back off the mission.
        if (_draftFor is { } editing && editing != serial && !ImGui.IsAnyItemActive())
        {
            _draftFor = null;
        }

        // Only the field that owns the draft shows it; every other field shows the mission's
        // value.
        int shown = _draftFor == serial ? _draft : current;

        if (ImGui.InputInt(id, ref shown, 0, 0))
        {
            _draftFor = serial;
            _draft = shown;
        }

        // Asking here rather than on each change is what lets "15" reach the mission as 15 rather
        // than first as 1.
        if (ImGui.IsItemDeactivatedAfterEdit() && _draftFor == serial)
        {
            _draftFor = null;

            int clamped = Math.Clamp(_draft, min, max);
            return clamped == current ? null : clamped;
        }

        return null;
    }
}
