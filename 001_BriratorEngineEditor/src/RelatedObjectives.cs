/*
 * Draws, under a separator, a link to each objective passed in for a subject, or a "None." note
 * when there are none, followed by a button that asks the ObjectiveEditor to create one for that
 * subject. The button is disabled while WhyNoCreate gives a reason, and that reason and the
 * editor's Failure are drawn below it.
 */
using Brirator.Engine.Scene;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The win and lose conditions a record feeds into or takes details from, with a control to
/// make one that fits it.
/// </summary>
internal sealed class RelatedObjectives
{
    private readonly ObjectiveEditor _objectives;
    private readonly PanelLinks _links;

    public RelatedObjectives(ObjectiveEditor objectives, PanelLinks links)
    {
        _objectives = objectives;
        _links = links;
    }

    public void Draw(IEnumerable<LayoutObjective> objectives, EditorSelection subject)
    {
        ImGui.Separator();
        ImGui.TextUnformatted("Win and lose conditions about it:");
        ImGui.PushID("objectives");
        // The objectives are enumerated only once, and this flag records whether any came out, so
        // a lazy sequence is not walked a second time just to test it for emptiness.
        bool any = false;
        foreach (LayoutObjective objective in objectives)
        {
            ImGui.PushID(objective.Index);
            _links.Objective(objective.Index);
            ImGui.PopID();
            any = true;
        }

        if (!any)
        {
            EditorText.Note("None.");
        }

        string? why = _objectives.WhyNoCreate(subject);
        ImGui.BeginDisabled(why is not null);
        if (ImGui.Button("Add a win condition"))
        {
            _objectives.RequestCreate(subject);
        }

        ImGui.EndDisabled();
        EditorText.Reason(why);
        EditorText.Reason(_objectives.Failure);
        ImGui.PopID();
    }
}
