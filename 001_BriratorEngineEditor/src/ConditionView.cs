/*
 * Draws one condition's panel with ImGui each frame. It reads the record from the editor's
 * mission, shows its kind and the controls that fit its type, lists what uses it, and offers
 * deletion. No control changes the record itself: each one only calls a Request method on the
 * ConditionEditor, which applies it between frames. So within a frame the controls show the record
 * as it was before the edit, and any rule a request broke shows up later through the editor's
 * Failure. Every control is disabled while the condition is fixed. The number boxes share one
 * draft, so a typed value is sent once, when its box is left.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Msn14;
using ConditionSource = global::DorbeVia.Core.Data.File.Msn.MissionDocument;
using Conditions = global::DorbeVia.Core.Data.File.Msn.ConditionEditing;
using ImGui = ImGuiNET.ImGui;

namespace Brirator.Engine.Editor;

/// <summary>
/// The condition section: a condition's kind and parameters, what uses it, and deleting it.
/// </summary>
internal sealed class ConditionView
{
    /// <summary>
    /// Type codes are matched against the record's Type. An unknown code is named "Type n" and gets
    /// no parameter controls, only its uses.
    /// </summary>
    private const short FlagTestType = 0;
    private const short DrawType = 1;
    private const short RangeType = 2;
    private const short RandomTableType = 3;

    private readonly ConditionEditor _editor;
    private readonly PanelLinks _links;
    private readonly RandomTableView _tables;
    private readonly CampaignVariablePicker _picker = new();
    /// <summary>
    /// The guid of the condition drawn last, or -1 before any is drawn. It is part of every draft
    /// key, so a draft typed for one condition is never shown for another.
    /// </summary>
    private short _shown = -1;
    /// <summary>
    /// The key of the box whose typed value is held in _draft, or null when no box holds a typed
    /// value.
    /// </summary>
    private string? _draftFor;
    private int _draft;

    /// <summary>Creates the view.</summary>
    public ConditionView(ConditionEditor editor, PanelLinks links, RandomTableView tables)
    {
        _editor = editor;
        _links = links;
        _tables = tables;
    }

    /// <summary>Draws <paramref name="guid"/>, which has to exist.</summary>
    public void Draw(short guid)
    {
        ConditionSource source = _editor.Source;
        // Nothing is drawn when the guid is not in the mission, or when DrawTableOf on the random
        // table view returns true for it.
        if (Conditions.IndexOf(source, guid) is null || _tables.DrawTableOf(guid))
        {
            return;
        }

        // This is set before any IntField call, because those calls build their draft keys from
        // it.
        _shown = guid;
        MissionCondition14 @record = Conditions.Record(source, guid);
        string? why = _editor.WhyFixed(guid);
        bool locked = why is not null;
        ImGui.Text("Condition " + guid);
        ImGui.Text(KindName(source, @record));
        ImGui.Separator();
        // A condition inside a random table shows its description and a note here instead of the
        // reason it is fixed, so why is not printed for it.
        if (Conditions.InRandomTable(source, guid))
        {
            ImGui.TextWrapped(Conditions.Describe(source.Mission, @record));
            EditorText.Note("Its chance is set in its random table's view.");
        }
        else
        {
            EditorText.Reason(why);
        }

        // Scopes the widget IDs by guid, so the shared labels such as "##flag" stay distinct from
        // one condition to the next. The scope is popped after the uses list.
        ImGui.PushID("condition" + guid);
        // Flag tests and draws also get a requirement picker and ranges do not. Random tables and
        // unknown types fall through to the uses list alone.
        switch (@record.Type)
        {
            case FlagTestType:
                DrawFlagTest(guid, @record, locked);
                DrawRequirement(source, guid, @record, locked);
                break;
            case DrawType:
                DrawDraw(guid, @record, locked);
                DrawRequirement(source, guid, @record, locked);
                break;
            case RangeType:
                DrawRange(source, guid, @record, locked);
                break;
        }

        DrawUses(source, guid, @record, locked);
        ImGui.PopID();
        // Drawn last; it stays until the next request replaces it with that request's result.
        EditorText.Reason(_editor.Failure);
    }

    /// <summary>
    /// A range is named by its parent. It reads as an option when the parent is a random table, and
    /// as a range over a draw otherwise, including when it has no parent.
    /// </summary>
    private static string KindName(ConditionSource source, MissionCondition14 @record) => @record.Type switch
    {
        FlagTestType => "Flag test",
        DrawType => "Draw",
        RangeType => Conditions.ParentOf(source, @record.GUID)?.Type
            == RandomTableType ? "Option of a random table" : "Range over a draw",
        RandomTableType => "Random table",
        _ => "Type " + @record.Type
    };

    /// <summary>A flag test: the flag, the test, and the value it is held to.</summary>
    private void DrawFlagTest(short guid, MissionCondition14 @record, bool locked)
    {
        // For a flag test, the lower-range field holds the flag index.
        short flag = @record.FlagIndexOrRangeLower;
        Label("Flag");
        ImGui.BeginDisabled(locked);
        CampaignVariablePicker picker = _picker;
        // The picker gets null when the flag is outside 0 to 999, so no variable shows as chosen.
        // A request is sent only when the pick differs from the stored flag.
        if (picker.Draw("##flag", flag >= 0 && flag < 1000 ? flag : null, _editor.Source) is { } variable && variable != flag)
        {
            _editor.RequestFlag(guid, variable);
        }

        ImGui.EndDisabled();
        Label("Test");
        ImGui.BeginDisabled(locked);
        // OperatorText can return null for a code it does not know, and then the raw code is
        // shown.
        string operator_ = ConditionEditing.OperatorText(@record.OperatorOrRangeUpperOrResult) ?? "code " + @record.OperatorOrRangeUpperOrResult;
        if (EditorText.BeginCombo("##operator", "flag " + operator_ + " value"))
        {
            foreach (short code in ConditionEditing.Operators)
            {
                // Picking the operator already in place sends no request.
                if (ImGui.Selectable("flag " + ConditionEditing.OperatorText(code) + " value", code == @record.OperatorOrRangeUpperOrResult) && code != @record.OperatorOrRangeUpperOrResult)
                {
                    _editor.RequestOperator(guid, code);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();
        // The box takes the whole short range, so the clamped value always fits the cast back to
        // short.
        if (IntField("Value", "value", @record.ComparisonOperand, short.MinValue, short.MaxValue, locked) is { } value)
        {
            _editor.RequestValue(guid, (short)value);
        }

        EditorText.Note("Holds while " + Conditions.Describe(_editor.Source.Mission, @record) + ".");
    }

    /// <summary>A draw: the bound it draws below, and a button for a new range over it.</summary>
    private void DrawDraw(short guid, MissionCondition14 @record, bool locked)
    {
        // The bound is at least 1, so the note below always names a real span; for example, a
        // bound of 6 draws 0 to 5.
        if (IntField("Below", "bound", @record.FlagIndexOrRangeLower, 1, short.MaxValue, locked) is { } bound)
        {
            _editor.RequestBound(guid, (short)bound);
        }

        EditorText.Note("It draws a number from 0 to " + (@record.FlagIndexOrRangeLower - 1) + ".");
        EditorText.Note("Adding or deleting a draw, or changing whether it is made, changes what every later draw and random table roll comes out as.");
        ImGui.BeginDisabled(locked);
        if (ImGui.Button("New range over this draw"))
        {
            // The new range is made over this draw, and the editor selects it once the edit is
            // applied.
            _editor.RequestCreateRange(guid);
        }

        ImGui.EndDisabled();
    }

    /// <summary>A range: the draw it holds over, as a link, and the two ends its numbers span.</summary>
    /// <remarks>
    /// An option of a random table only shows its table and its ends; a range over a draw warns
    /// when the draw can never land between its ends.
    /// </remarks>
    private void DrawRange(ConditionSource source, short guid, MissionCondition14 @record, bool locked)
    {
        // The parent's type decides which of the two layouts below is drawn.
        MissionCondition14? partner = Conditions.ParentOf(source, guid);
        if (partner?.Type == RandomTableType)
        {
            ImGui.Text("Random table:");
            ImGui.SameLine();
            _links.Link("Condition " + partner.GUID, new ConditionSelection(partner.GUID));
            // The ends are shown as ushort, so a stored -1 appears as 65535.
            ImGui.Text("From " + (ushort)@record.FlagIndexOrRangeLower + " to " + (ushort)@record.OperatorOrRangeUpperOrResult);
            return;
        }

        Label("Draw");
        ImGui.BeginDisabled(locked);
        // Only draws that come before this range are offered as its draw.
        List<short> choices = Conditions.Earlier(source, guid)
            .Where(other => Conditions.Record(source, other).Type == DrawType)
            .ToList();
        string draw = "##draw";
        // The combo reads "(none)" whenever the parent is missing or is not a draw.
        if (EditorText.BeginCombo(draw, partner?.Type == DrawType ? "Condition " + partner!.GUID : "(none)"))
        {
            foreach (short other in choices)
            {
                if (ImGui.Selectable($"Condition {other}: {Conditions.Describe(source.Mission, other)}", other == @record.ConditionRef) && other != @record.ConditionRef)
                {
                    // The draw is stored as the range's ConditionRef, which is why a requirement
                    // request sets it.
                    _editor.RequestRequirement(guid, other);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();
        if (partner?.Type == DrawType)
        {
            _links.Link("Condition " + partner.GUID, new ConditionSelection(partner.GUID));
        }

        short low = @record.FlagIndexOrRangeLower;
        short high = @record.OperatorOrRangeUpperOrResult;
        // Each box sends both ends, with the other end taken as currently stored, and both are
        // clamped to 0 through 32767.
        if (IntField("From", "low", low, 0, 32767, locked) is { } end)
        {
            _editor.RequestEnds(guid, (short)end, high);
        }

        if (IntField("To", "high", high, 0, 32767, locked) is { } other_)
        {
            _editor.RequestEnds(guid, low, (short)other_);
        }

        if (partner?.Type == DrawType)
        {
            short bound = partner.FlagIndexOrRangeLower;
            // For example, with a bound of 10, the ends 3 to 12 give the second note ("draws 0 to
            // 9"), while the ends 12 to 15 fail low < bound and give "never holds".
            EditorText.Note(low > high || low >= bound
                ? "It never holds: condition " + partner.GUID + " draws 0 to " + (bound - 1) + "."
                : "Condition " + partner.GUID + " draws 0 to " + (bound - 1) + ", so a range past " + (bound - 1) + " never holds there.");
        }

        EditorText.Note("A range requires nothing else: it holds when its draw is made and the number drawn is from the one end to the other.");
    }

    /// <summary>
    /// A requirement: the condition that must hold as well, picked from the conditions before
    /// this one, with a link to it.
    /// </summary>
    private void DrawRequirement(ConditionSource source, short guid, MissionCondition14 @record, bool locked)
    {
        Label("Requires");
        ImGui.BeginDisabled(locked);
        // A ConditionRef of -1 means no requirement.
        string current = @record.ConditionRef == -1 ? "None" : "Condition " + @record.ConditionRef;
        if (EditorText.BeginCombo("##requires", current))
        {
            if (ImGui.Selectable("None", @record.ConditionRef == -1) && @record.ConditionRef != -1)
            {
                _editor.RequestRequirement(guid, -1);
            }

            foreach (short other in Conditions.Earlier(source, guid))
            {
                if (ImGui.Selectable($"Condition {other}: {Conditions.Describe(source.Mission, other)}", other == @record.ConditionRef) && other != @record.ConditionRef)
                {
                    _editor.RequestRequirement(guid, other);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();
        if (@record.ConditionRef != -1)
        {
            _links.Link("Condition " + @record.ConditionRef, new ConditionSelection(@record.ConditionRef));
            EditorText.Note("It holds only while that condition holds too.");
        }

        EditorText.Note("Only a condition before it can be required.");
    }

    /// <summary>Everything that relies on this condition holding, linked where it has a view.</summary>
    private void DrawUses(ConditionSource source, short guid, MissionCondition14 @record, bool locked)
    {
        // The uses are worked out again on every frame that the panel is drawn.
        ConditionUses uses = _editor.UsesOf(guid);

        ImGui.Separator();
        ImGui.Text("Used by:");
        ImGui.PushID("uses");
        DrawUseList(uses);
        if (!uses.Any)
        {
            EditorText.Note("Nothing.");
        }

        ImGui.PopID();
        ImGui.Separator();
        // A fixed condition shows neither the Delete button nor the reason it cannot be deleted.
        if (locked)
        {
            return;
        }

        // Delete is offered only when nothing uses the condition.
        if (uses.Any)
        {
            ImGui.TextWrapped("Cannot be deleted while the records under \"Used by\" reference it.");
            return;
        }

        if (ImGui.Button("Delete"))
        {
            _editor.RequestDelete(guid);
        }

        if (@record.Type == DrawType)
        {
            EditorText.Note("Deleting a draw changes what every later draw and random table roll comes out as.");
        }
    }

    /// <summary>Every use, the linked one as a link, the rest as plain text.</summary>
    private void DrawUseList(ConditionUses uses)
    {
        for (int i = 0; i < uses.Shown.Count; i++)
        {
            ConditionUse use = uses.Shown[i];
            // The index keeps the IDs apart when two links share a label.
            ImGui.PushID(i);
            if (use.Target is not null)
            {
                _links.Link(use.Label, use.Target);
            }
            else
            {
                ImGui.TextWrapped(use.Label);
            }

            ImGui.PopID();
        }

        // These are the fixed templates counted by UsesOf, printed after the list instead of
        // linked.
        if (uses.Templates > 0)
        {
            ImGui.TextWrapped(uses.Templates == 1 ? "1 template of a random table" : uses.Templates + " templates of random tables");
        }
    }

    /// <summary>A number box that commits on deactivation, the edit returned when the box ends edited.</summary>
    /// <remarks>
    /// The typed value is held as a draft keyed by <paramref name="field"/> and the shown condition,
    /// so an edit lands once when the box is left rather than on every keystroke.
    /// </remarks>
    private int? IntField(string label, string field, int current, int min, int max, bool locked)
    {
        // For example, the "low" box of condition 12 uses the key "low12".
        string key = field + _shown;
        // A draft for another box is kept while any item is active, so a box being left can still
        // commit its draft on the frame it deactivates.
        if (_draftFor is not null && _draftFor != key && !ImGui.IsAnyItemActive())
        {
            _draftFor = null;
        }

        // A held draft is shown only in its own box; every other box shows the stored value.
        int shown = _draftFor == key ? _draft : current;
        Label(label);
        ImGui.BeginDisabled(locked);
        // A step of 0 hides the +/- buttons. Each change that is typed replaces the draft.
        if (ImGui.InputInt("##" + key, ref shown, 0, 0))
        {
            _draftFor = key;
            _draft = shown;
        }

        int? edited = null;
        // The draft is sent once, when the box is left after an edit. A value that clamps back to
        // the stored one, such as 0 typed into Below when Below is already 1, returns null, so no
        // request is made.
        if (ImGui.IsItemDeactivatedAfterEdit() && _draftFor == key)
        {
            _draftFor = null;
            int value = Math.Clamp(_draft, min, max);
            if (value != current)
            {
                edited = value;
            }
        }

        ImGui.EndDisabled();
        return edited;
    }

    /// <summary>A label over the rest of the width, like the other views'.</summary>
    private static void Label(string text)
    {
        ImGui.AlignTextToFramePadding();
        ImGui.Text(text);
        // Controls start at a scaled 90-pixel column, and the next item fills the rest of the
        // width.
        ImGui.SameLine(Brirator.Engine.Platform.ScaledImGui.Scaled(90f));
        ImGui.SetNextItemWidth(-1f);
    }
}
