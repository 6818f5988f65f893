// Stands in for the engine's scene renderer (plain stand-in): clears to a sky colour and draws each visible item's
// mesh in its vertex colours, the highlighted objects' brighter; no textures, fog, ramps, distance bands, grid or discs.
using System.Numerics;
using Brirator.Engine.Gl;
using Brirator.Engine.Sim;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Render;

public sealed unsafe class SceneRenderer(GL gl, bool editor) : IDisposable
{
    private readonly uint _program = Shaders.Build(gl,
        "layout(location=0) in vec3 p; layout(location=1) in vec3 c; uniform mat4 m; out vec3 fc;" +
        "void main() { fc = c; gl_Position = m * vec4(p, 1); }",
        "in vec3 fc; uniform float b; out vec4 o; void main() { o = vec4(min(fc * b, 1.0), 1); }");

    public GroundDiscs Discs { get; } = new();
    /// <summary>The objects drawn highlighted.</summary>
    public HashSet<SimObject> Highlight { get; } = [];
    public bool FogEnabled { get; set; }
    public float[]? DistanceBands { get; set; }

    public void SetShadeRamps(byte[]? shadeRamps) { }
    public void SetPaletteRamp(byte[]? paletteRamp) { }

    public void Clear()
    {
        gl.DepthMask(true);
        gl.ClearColor(0.45f, 0.55f, 0.65f, 1f);
        gl.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
    }

    public void Render(Camera camera, IReadOnlyList<SceneItem> items, GroundShapeLayer groundLayer, int x, int y, int width, int height)
    {
        gl.Viewport(x, y, (uint)width, (uint)height);
        gl.Enable(EnableCap.DepthTest);
        gl.UseProgram(_program);
        var viewProjection = camera.ViewMatrix * camera.ProjectionMatrix(width / MathF.Max(height, 1));
        int matrixAt = gl.GetUniformLocation(_program, "m"), brightnessAt = gl.GetUniformLocation(_program, "b");
        foreach (var item in items)
        {
            if (!item.Visible) continue;
            var matrix = item.Transform * viewProjection;
            gl.UniformMatrix4(matrixAt, 1, false, (float*)&matrix);
            var lit = editor && item.ShowHighlight && item.Filing is { } entry && Highlight.Contains(entry.Object);
            gl.Uniform1(brightnessAt, lit ? 1.6f : 1f);
            item.Mesh.Draw();
        }
        gl.Disable(EnableCap.DepthTest);
    }

    public void Dispose() => gl.DeleteProgram(_program);
}
