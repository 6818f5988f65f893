/*
 * Draws a closable window, only after Open, that offers one radio button per CybridLoadouts value;
 * picking a different value writes it into the shared settings and saves them to disk at once.
 */
using System.Numerics;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>The "Editor Settings" window: the choices that are not in the View menu, saved as soon as one changes.</summary>
internal sealed class EditorSettingsPanel(EditorSettings settings)
{
    private readonly EditorSettings _settings = settings;
    private bool _open;

    public void Open() => _open = true;

    public void Draw()
    {
        // The close button clears _open through the ref passed to Begin, so the window stays
        // hidden until Open is called again.
        if (!_open) return;
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(420f), 0), ImGuiCond.FirstUseEver);
        // The half pivot puts the window's middle, not its corner, on the viewport centre each
        // time it appears.
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        if (ImGui.Begin("Editor Settings", ref _open, ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize))
        {
            ImGui.AlignTextToFramePadding();
            ImGui.TextUnformatted("Cybrid Loadouts:");
            foreach (var choice in Enum.GetValues<CybridLoadouts>())
            {
                ImGui.SameLine();
                // Clicking the button already chosen neither writes nor saves.
                if (ImGui.RadioButton(choice.ToString(), _settings.CybridLoadouts == choice) && _settings.CybridLoadouts != choice)
                {
                    _settings.CybridLoadouts = choice;
                    _settings.Save();
                }
            }

            EditorText.Note("Vanilla offers a Cybrid slot only the weapons the game's own missions fit there; " +
                "Unrestricted offers every weapon the weapons screen has.");
        }

        // End is called even when Begin returns false.
        ImGui.End();
    }
}
