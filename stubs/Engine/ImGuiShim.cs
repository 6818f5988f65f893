// Stands in for three names of newer ImGui.NET releases that ImGui.NET 1.89.1 lacks, built on what 1.89.1 has.
using System.Numerics;

namespace ImGuiNET;

[Flags]
public enum ImGuiChildFlags { None = 0, Borders = 1 }

public static class ImGuiShim
{
    extension(ImGui)
    {
        public static void SeparatorText(string label)
        {
            ImGui.TextUnformatted(label);
            ImGui.Separator();
        }

        public static bool BeginChild(string id, Vector2 size, ImGuiChildFlags flags) =>
            ImGui.BeginChild(id, size, flags.HasFlag(ImGuiChildFlags.Borders));
    }

    extension(ImGuiTreeNodeFlags)
    {
        public static ImGuiTreeNodeFlags AllowOverlap => ImGuiTreeNodeFlags.AllowItemOverlap;
    }
}
