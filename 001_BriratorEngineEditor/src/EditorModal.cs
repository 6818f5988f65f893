using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>Opens a modal popup once, unless it was already raised or another popup is open.</summary>
internal static class EditorModal
{
    public static void Raise(string title, ref bool raised)
    {
        // Any open popup, not just this one, defers the raise, so two modals never stack in the
        // same frame.
        if (raised || ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId))
            return;
        ImGui.OpenPopup(title);
        raised = true;
    }
}
