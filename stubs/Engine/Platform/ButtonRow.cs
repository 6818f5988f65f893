// Stands in for the engine's ImGui button row (plain stand-in): buttons side by side, each as wide as the widest label.
using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Platform;

public ref struct ButtonRow
{
    private readonly float _width;
    private bool _started;

    public ButtonRow(Span<float> labelWidths)
    {
        foreach (var width in labelWidths) _width = MathF.Max(_width, width);
    }

    /// <summary>The width a button needs for the label: its text and frame padding.</summary>
    public static float LabelWidth(string label) => ImGui.CalcTextSize(label).X + ImGui.GetStyle().FramePadding.X * 2;

    public bool Button(string label)
    {
        if (_started) ImGui.SameLine();
        _started = true;
        return ImGui.Button(label, new Vector2(_width, 0));
    }
}
