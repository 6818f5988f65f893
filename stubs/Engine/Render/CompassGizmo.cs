// Stands in for the engine's compass (plain stand-in): a ring with the four points turned as the camera looks.
using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Render;

public static class CompassGizmo
{
    public static void Draw(Camera camera, Vector2 topLeft, float size)
    {
        var draw = ImGui.GetBackgroundDrawList();
        var radius = size / 2f;
        var centre = topLeft + new Vector2(radius);
        draw.AddCircleFilled(centre, radius, 0x80000000);
        draw.AddCircle(centre, radius, 0xFFFFFFFF);
        // A point at yaw a shows turned clockwise from the top by the camera's yaw less a.
        foreach (var (name, yaw) in new[] { ("N", 0f), ("W", MathF.PI / 2), ("S", MathF.PI), ("E", -MathF.PI / 2) })
        {
            var turn = camera.Yaw - yaw;
            var toward = new Vector2(MathF.Sin(turn), -MathF.Cos(turn));
            if (name == "N") draw.AddLine(centre, centre + toward * radius * 0.6f, 0xFF3030FF, 2f);
            draw.AddText(centre + toward * radius * 0.78f - ImGui.CalcTextSize(name) / 2f, 0xFFFFFFFF, name);
        }
    }
}
