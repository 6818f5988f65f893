// Stands in for the engine's screen projection (real work): where a render-space point lands on ImGui's display.
using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Render;

public sealed class ScreenProjection
{
    private readonly Vector2 _display;
    private readonly Matrix4x4 _viewProjection;

    public ScreenProjection(Camera camera)
    {
        _display = ImGui.GetIO().DisplaySize;
        _viewProjection = camera.ViewMatrix * camera.ProjectionMatrix(_display.X / MathF.Max(_display.Y, 1f));
    }

    /// <summary>Null for a point at or behind the camera.</summary>
    public Vector2? ToScreen(Vector3 render)
    {
        var clip = Vector4.Transform(new Vector4(render, 1f), _viewProjection);
        if (clip.W <= 0f) return null;
        return new Vector2((clip.X / clip.W * 0.5f + 0.5f) * _display.X, (0.5f - clip.Y / clip.W * 0.5f) * _display.Y);
    }
}
