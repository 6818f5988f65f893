// Stands in for the engine's wrapping text box (plain stand-in): ImGui 1.89's multiline input, whose lines break
// where the user types them.
using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Platform;

public sealed class WrappedTextInput
{
    public bool Draw(string label, ref string text, int maxLength, Vector2 size) =>
        ImGui.InputTextMultiline(label, ref text, (uint)maxLength, size);
}
