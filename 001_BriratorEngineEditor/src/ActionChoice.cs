using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The trigger pickers: a combo of the mission's triggers, named by the shared reading, led by the choice of
/// none (-1) where it is offered.
/// </summary>
internal static class ActionChoice
{
    /// <summary>Returns the trigger picked this frame, -1 for none, or null when nothing was picked.</summary>
    /// <param name="atStart">Whether none is on offer, under <paramref name="offStart"/>.</param>
    /// <param name="currentDescription">Shown when the combo is hovered: why the choice stands as it does.</param>
    public static short? Draw(string id, short current, MissionIndex index, MissionNames names,
        bool atStart = true, string? currentDescription = null, string offStart = "None")
    {
        short? picked = null;
        var preview = current == -1 || index.Action(current) is null ? new RecordName(offStart) : names.Trigger(current);
        if (NameText.BeginCombo(id, preview))
        {
            if (atStart && ImGui.Selectable(offStart, current == -1))
                picked = -1;
            foreach (var action in index.Actions)
                if (NameText.Selectable(names.Trigger(action.Guid), $"action{action.Guid}", action.Guid == current))
                    picked = action.Guid;
            ImGui.EndCombo();
        }

        EditorText.Tooltip(currentDescription);
        return picked == current ? null : picked;
    }
}
