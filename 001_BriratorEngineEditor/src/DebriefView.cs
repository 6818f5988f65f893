using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Shows and edits the mission's debrief: which lines it has and what each outcome says over them.
/// One text box per line per outcome, so switching outcomes never forgets what was typed.
///
/// Lines the outcome leaves out are shown as the Otherwise wording, dimmed and read-only, since
/// typing there would edit a different outcome.
/// </summary>
internal sealed class DebriefView
{
    /// <summary>The field's limit in bytes.</summary>
    const uint MaxBytes = 2048;

    private readonly DebriefEditor _editor;
    private readonly LineField _lines = new();

    public DebriefView(DebriefEditor editor)
    {
        _editor = editor;
    }

    public void Draw()
    {
        ImGui.Separator();
        ImGui.Text("Debrief");
        EditorText.Note(_editor.Campaign()
            ? "Shown after a campaign mission."
            : "Shown after a campaign mission.");

        var source = _editor.Source;
        if (DebriefText.Record(source) is null)
        {
            EditorText.Note("This mission has no debrief.");
            return;
        }

        ImGui.PushID("debrief");
        var loss = DebriefText.LossLineOf(source);
        // The loss line is left out of the editable lines and shown read-only under losses. When
        // there is no loss line, every line is kept.
        var lines = DebriefText.Lines(source).Where(line => line.Id != loss?.Line.Id).ToList();
        // Any character above 127, in any outcome's text for these lines, brings up the note.
        if (lines.Any(line => Texts(source, line).Any(text => text.Any(c => c > 127))))
        {
            EditorText.Note("Accented letters show as spaces on the mission screen in the original 1.0 release.");
        }

        var outcomes = DebriefText.Outcomes(source);
        for (var number = 0; number < outcomes.Count; number++)
        {
            DrawOutcome(source, number + 1, outcomes[number], lines);
        }

        DrawOtherwise(source, outcomes.Count > 0, lines);
        DrawLosses(source, loss);
        EditorText.Reason(_editor.Failure);
        ImGui.PopID();
    }

    /// <summary>One outcome: its condition and the line it shows for every line it holds a text for.</summary>
    private void DrawOutcome(MissionDocument source, int number, short condition, IReadOnlyList<DebriefLine> lines)
    {
        // The id after ### is the condition, so an outcome keeps its open state even when its
        // displayed number changes.
        if (!ImGui.CollapsingHeader($"Outcome {number}###outcome{condition}", ImGuiTreeNodeFlags.DefaultOpen))
        {
            return;
        }

        ImGui.PushID($"outcome{condition}");
        EditorText.Wrapped(When(source, condition) + ":");
        var held = false;
        foreach (var line in lines)
        {
            // Every line reuses the "##line" and "##same" labels, so the slot keeps their widget
            // ids apart.
            ImGui.PushID(line.Slot);
            // Null means this outcome has no text for the line, so the Otherwise wording
            // (condition -1) is shown dimmed instead.
            if (MissionTextEditing.TextUnder(source, line.Id, condition) is { } text)
            {
                DrawLine(line, condition, text);
            }
            else
            {
                held = true;
                DrawDimmed(MissionTextEditing.TextUnder(source, line.Id, -1) ?? string.Empty);
            }

            ImGui.PopID();
        }

        if (held)
        {
            EditorText.Note("Dimmed lines read as under Otherwise.");
        }

        DrawMovie(source, condition);
        ImGui.PopID();
    }

    /// <summary>The fallthrough: the wording shown when no outcome holds.</summary>
    private void DrawOtherwise(MissionDocument source, bool outcomes, IReadOnlyList<DebriefLine> lines)
    {
        // The id stays "otherwise" under both titles, so the header keeps its open state when the
        // first outcome is added.
        if (!ImGui.CollapsingHeader(outcomes ? "Otherwise###otherwise" : "Text###otherwise", ImGuiTreeNodeFlags.DefaultOpen))
        {
            return;
        }

        ImGui.PushID("otherwise");
        if (outcomes)
        {
            EditorText.Wrapped("When no outcome holds:");
        }

        if (lines.Count == 0)
        {
            EditorText.Note("No lines besides the losses line.");
        }

        foreach (var line in lines)
        {
            ImGui.PushID(line.Slot);
            if (MissionTextEditing.TextUnder(source, line.Id, -1) is { } text)
            {
                DrawLine(line, -1, text);
            }
            else
            {
                EditorText.Note("No text when no outcome holds.");
            }

            ImGui.PopID();
        }

        DrawMovie(source, -1);
        ImGui.PopID();
    }

    /// <summary>Whether the debrief reports losses, and the cases it reports, read-only.</summary>
    private static void DrawLosses(MissionDocument source, LossLine? loss)
    {
        ImGui.PushID("losses");
        var present = loss is not null;
        // Only shows whether there is a loss line. The local copy means a click changes nothing.
        ImGui.BeginDisabled();
        ImGui.Checkbox("Report Hercs and squadmates lost", ref present);
        ImGui.EndDisabled();
        if (loss is null)
        {
            ImGui.PopID();
            return;
        }

        var sibling = DebriefText.Lines(source);
        // The note appears only when there are other lines and the loss line is the first one.
        if (sibling.Count > 1 && sibling[0] == loss.Line)
        {
            EditorText.Note("Its line comes first in the debrief.");
        }

        if (ImGui.TreeNode("What it reports"))
        {
            EditorText.Note("The last case that holds, and nothing when none does.");
            for (var number = 0; number < loss.Cases.Count; number++)
            {
                ImGui.PushID(number);
                EditorText.Wrapped(PresenceSentences.When(loss.Cases[number].Rule) + ":");
                DrawDimmed(loss.Cases[number].Text);
                ImGui.PopID();
            }

            ImGui.TreePop();
        }

        ImGui.PopID();
    }

    private void DrawLine(DebriefLine line, short condition, string text)
    {
        // The key holds both condition and slot, for example "debrief.-1.2" for Otherwise's slot
        // 2, so each outcome's box keeps its own typed text.
        if (_lines.Draw("##line", $"debrief.{condition}.{line.Slot}", text) is { } typed)
        {
            _editor.RequestText(line, condition, typed);
        }
    }

    /// <summary>A line an outcome leaves out: the Otherwise wording, shown where it is but never editable.</summary>
    private static void DrawDimmed(string text)
    {
        ImGui.BeginDisabled();
        ImGui.SetNextItemWidth(-1f);
        // Edits a local copy with the read-only flag, so the shown wording is never written back.
        ImGui.InputText("##same", ref text, MaxBytes, ImGuiInputTextFlags.ReadOnly);
        ImGui.EndDisabled();
    }

    /// <summary>Shows the movie the outcome plays, when the mission has any to play.</summary>
    private static void DrawMovie(MissionDocument source, short condition)
    {
        // A mission with no movie reference shows no movie line at all.
        if (DebriefText.MovieRef(source) == -1)
        {
            return;
        }

        var own = DebriefText.MovieUnder(source, condition);
        // An outcome with no movie of its own shows the Otherwise movie, dimmed. Both null and -1
        // read as none.
        var shown = own ?? DebriefText.MovieUnder(source, -1);
        var word = shown is null or -1 ? "Movie: none" : $"Movie: {shown}";
        if (own is not null || condition == -1)
        {
            ImGui.TextUnformatted(word);
        }
        else
        {
            ImGui.TextDisabled(word);
        }
    }

    /// <summary>The outcome's condition as a sentence, else as the file describes it.</summary>
    private static string When(MissionDocument source, short condition)
    {
        var rule = PresenceRules.ReadCondition(source, condition).Rule;
        // When the condition cannot be read as a rule, it shows the condition number and the
        // file's description, or "missing" when there is none.
        return rule is null
            ? $"When condition {condition} holds ({ConditionEditing.Describe(source.Mission, condition) ?? "missing"})"
            : PresenceSentences.When(rule);
    }

    private static IEnumerable<string> Texts(MissionDocument source, DebriefLine line)
        => (source.Text?.Strings ?? []).Where(entry => entry.Guid == line.Id).Select(entry => entry.Val ?? string.Empty);
}
