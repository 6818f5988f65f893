// Stands in for the engine's GPU mesh (plain stand-in): the vertices in one buffer, triangles first, then points.
using Silk.NET.OpenGL;

namespace Brirator.Engine.Gl;

/// <summary>
/// Position is attribute 0 and colour is attribute 1 in one buffer of MeshVertex (two Vector3s, 24
/// bytes each).
/// </summary>
public sealed unsafe class GpuMesh : IDisposable
{
    private readonly GL _gl;
    private readonly uint _vao, _vbo;
    private readonly int _triangles, _points;

    public GpuMesh(GL gl, MeshVertex[] vertices) : this(gl, vertices, vertices.Length, 0) { }

    public GpuMesh(GL gl, MeshVertex[] vertices, int triangleVertexCount, int pointVertexCount)
    {
        _gl = gl;
        _triangles = triangleVertexCount;
        _points = pointVertexCount;
        _vao = gl.GenVertexArray();
        _vbo = gl.GenBuffer();
        gl.BindVertexArray(_vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        gl.BufferData<MeshVertex>(BufferTargetARB.ArrayBuffer, vertices, BufferUsageARB.DynamicDraw);
        var stride = (uint)sizeof(MeshVertex);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, (void*)12);
        gl.BindVertexArray(0);
    }

    public void Update(int firstVertex, Span<MeshVertex> vertices)
    {
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // The offset is in bytes, so vertex 10 starts at byte 10 × 24 = 240.
        _gl.BufferSubData<MeshVertex>(BufferTargetARB.ArrayBuffer, firstVertex * sizeof(MeshVertex), vertices);
    }

    internal void Draw()
    {
        _gl.BindVertexArray(_vao);
        if (_triangles > 0) _gl.DrawArrays(PrimitiveType.Triangles, 0, (uint)_triangles);
        if (_points > 0) _gl.DrawArrays(PrimitiveType.Points, _triangles, (uint)_points);
        _gl.BindVertexArray(0);
    }

    public void Dispose()
    {
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteVertexArray(_vao);
    }
}
