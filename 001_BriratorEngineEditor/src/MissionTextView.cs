using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The Text panel of the Mission menu's Settings window: the objective lines, and the
/// briefing and intelligence report that only a campaign mission has.
/// </summary>
internal sealed class MissionTextView
{
    // How many objective lines the F11 panel lists.
    private const int PanelLines = 7;

    private readonly MissionTextEditor _editor;

    private readonly LineField _lines = new();

    public MissionTextView(MissionTextEditor editor) => _editor = editor;

    public void Draw()
    {
        ImGui.Separator();
        ImGui.Text("Text");
        // How many of the 50 lines the mission's text takes.
        EditorText.Note(
            $"Text used: {_editor.LineCount} of {50} lines " +
            $"(briefing, objective lines, intelligence report, status alerts and debrief " +
            $"together).");
        EditorText.Reason(_editor.Failure);

        DrawList(MissionTextList.Objectives, "Objective lines");
    }

    /// <summary>The briefing and intelligence report, which only a campaign mission has.</summary>
    public void DrawCampaignOnly()
    {
        DrawList(MissionTextList.Briefing, "Briefing");
        DrawList(MissionTextList.IntelReport, "Intelligence report");
    }

    private void DrawList(MissionTextList list, string heading)
    {
        // Open by default.
        if (!ImGui.CollapsingHeader($"{heading}###{list}", ImGuiTreeNodeFlags.DefaultOpen))
            return;

        // Remove, add and move below key off each line's Slot, never a list index.
        var lines = _editor.Lines(list);
        EditorText.Note(list == MissionTextList.Objectives
            ? (lines.Count <= PanelLines
                ? "The F11 panel lists them."
                : $"The F11 panel lists the first {PanelLines}.")
            : "Combined into one block of text.");
        // Any character beyond 7-bit ASCII shows the note.
        if (lines.Any(l => l.Text != null && l.Text.Any(c => c > 127)))
            EditorText.Note("Accented letters show as spaces on the mission screen in the " +
                            "original 1.0 release.");

        // The list's name is added to the ID, so the same slot number in two lists gives different
        // widget IDs.
        ImGui.PushID(list.ToString());
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Keyed by slot, not row, so a line's field keeps its ID when lines move.
            ImGui.PushID(line.Slot);
            // Up and Down move to the neighbouring line's slot; -1 at either end disables the
            // button.
            DrawLine(
                list,
                line.Slot,
                line.Text,
                before: i > 0 ? lines[i - 1].Slot : -1,
                after: i < lines.Count - 1 ? lines[i + 1].Slot : -1);
            ImGui.PopID();
        }

        string? whyNoAdd = _editor.WhyNoAdd(list);
        ImGui.BeginDisabled(whyNoAdd != null);
        if (ImGui.Button("Add a line"))
            _editor.RequestAdd(list);
        ImGui.EndDisabled();
        EditorText.Reason(whyNoAdd);

        ImGui.PopID();
    }

    private void DrawLine(MissionTextList list, int slot, string? text, int before, int after)
    {
        // With no text to show there is no field, but the line can still be moved or removed.
        if (text == null)
        {
            EditorText.Note("No text shown in the editor.");
        }
        else
        {
            // The key joins list and slot, so each line's field keeps its own state.
            string? edited = _lines.Draw("##line", $"{list}.{slot}", text);
            if (edited != null) _editor.RequestText(list, slot, edited);
        }

        ImGui.BeginDisabled(before < 0);
        if (ImGui.SmallButton("Up")) _editor.RequestMove(list, slot, before);
        ImGui.EndDisabled();
        ImGui.SameLine();
        ImGui.BeginDisabled(after < 0);
        if (ImGui.SmallButton("Down")) _editor.RequestMove(list, slot, after);
        ImGui.EndDisabled();
        ImGui.SameLine();
        if (ImGui.SmallButton("Remove")) _editor.RequestRemove(list, slot);
    }
}
