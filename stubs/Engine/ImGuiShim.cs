// Stands in for names of newer ImGui.NET releases that ImGui.NET 1.89.1 lacks, built on what 1.89.1 has.
using System.Numerics;
using System.Text;

namespace ImGuiNET;

[Flags]
public enum ImGuiChildFlags { None = 0, Borders = 1 }

public static unsafe class ImGuiShim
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

        /// <summary>A modal with no close button.</summary>
        public static bool BeginPopupModal(string name, ImGuiWindowFlags flags)
        {
            fixed (byte* text = Encoding.UTF8.GetBytes(name + "\0")) return ImGuiNative.igBeginPopupModal(text, null, flags) != 0;
        }
    }

    extension(ImGuiTreeNodeFlags)
    {
        public static ImGuiTreeNodeFlags AllowOverlap => ImGuiTreeNodeFlags.AllowItemOverlap;
    }
}
