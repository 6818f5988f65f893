using System.Numerics;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The window every flow starts at (<see cref="StartChoice"/>): load a vanilla mission, load a custom mission, or
/// create a new one.
/// </summary>
internal static class StartDialog
{
    private const float PanelWidth = 280f;

    /// <summary>The choice this frame, <c>null</c> when none.</summary>
    public static StartChoice? Draw()
    {
        // Wide enough for the widest button label.
        ImGui.SetNextWindowSize(new Vector2(Brirator.Engine.Platform.ScaledImGui.Scaled(PanelWidth), 0));
        // The window is re-centred every frame (Always), and the 0.5 pivot puts the window's
        // middle, not its corner, on the viewport centre.
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Always, new Vector2(0.5f, 0.5f));

        StartChoice? choice = null;

        const ImGuiWindowFlags flags = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove
                                                                 | ImGuiWindowFlags.NoCollapse;

        // End is called whether or not Begin returns true, as ImGui requires.
        if (ImGui.Begin("Open a Mission", flags))
        {
            // A width of -1 stretches each button to the window's width, and a height of 0 keeps
            // the default height.
            var full = new Vector2(-1, 0);

            if (ImGui.Button("Load vanilla mission", full))
                choice = StartChoice.Vanilla;

            if (ImGui.Button("Load custom mission", full))
                choice = StartChoice.Custom;

            if (ImGui.Button("Create new mission", full))
                choice = StartChoice.New;
        }

        ImGui.End();

        return choice;
    }
}
