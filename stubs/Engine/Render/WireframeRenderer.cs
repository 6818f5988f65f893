// Stands in for the engine's line renderer (plain stand-in): coloured line pairs in render space, over the scene.
using System.Numerics;
using Brirator.Engine.Gl;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Render;

public sealed unsafe class WireframeRenderer : IDisposable
{
    private readonly GL _gl;
    private readonly uint _program, _vao, _vbo;
    private readonly int _matrix, _color;

    public WireframeRenderer(GL gl)
    {
        _gl = gl;
        _program = Shaders.Build(gl, "layout(location=0) in vec3 p; uniform mat4 m; void main() { gl_Position = m * vec4(p, 1); }",
            "uniform vec3 c; out vec4 o; void main() { o = vec4(c, 1); }");
        _matrix = gl.GetUniformLocation(_program, "m");
        _color = gl.GetUniformLocation(_program, "c");
        _vao = gl.GenVertexArray();
        _vbo = gl.GenBuffer();
        gl.BindVertexArray(_vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 12, (void*)0);
        gl.BindVertexArray(0);
    }

    /// <summary>Each pair of points is one line.</summary>
    public void DrawLines(Camera camera, Span<Vector3> points, Vector3 color, float aspect)
    {
        var matrix = camera.ViewMatrix * camera.ProjectionMatrix(aspect);
        _gl.UseProgram(_program);
        _gl.UniformMatrix4(_matrix, 1, false, (float*)&matrix);
        _gl.Uniform3(_color, color);
        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        _gl.BufferData<Vector3>(BufferTargetARB.ArrayBuffer, points, BufferUsageARB.StreamDraw);
        _gl.DrawArrays(PrimitiveType.Lines, 0, (uint)points.Length);
        _gl.BindVertexArray(0);
    }

    /// <summary>The twelve edges of a cube <paramref name="radius"/> out from its centre on each axis.</summary>
    public void DrawBox(Camera camera, Vector3 center, float radius, Vector3 color, float aspect)
    {
        Span<Vector3> edges = stackalloc Vector3[24];
        var n = 0;
        for (var axis = 0; axis < 3; axis++)
        for (var a = -1; a <= 1; a += 2)
        for (var b = -1; b <= 1; b += 2)
        {
            var from = axis switch { 0 => new Vector3(-1, a, b), 1 => new Vector3(a, -1, b), _ => new Vector3(a, b, -1) };
            var to = axis switch { 0 => new Vector3(1, a, b), 1 => new Vector3(a, 1, b), _ => new Vector3(a, b, 1) };
            edges[n++] = center + from * radius;
            edges[n++] = center + to * radius;
        }
        DrawLines(camera, edges, color, aspect);
    }

    public void Dispose()
    {
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteVertexArray(_vao);
        _gl.DeleteProgram(_program);
    }
}
