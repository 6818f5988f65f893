// Stands in for the engine's terrain mesher (plain stand-in): two flat-shaded triangles a cell between the height
// points, coloured by height, six vertices a cell, row by row from the south.
using System.Numerics;
using Brirator.Engine.Gl;
using Brirator.Engine.Numerics;
using Brirator.Engine.Terrain;

namespace Brirator.Engine.Render;

public static class TerrainMeshBuilder
{
    private static readonly Vector3 Light = Vector3.Normalize(new Vector3(0.4f, 1f, 0.3f));

    internal static MeshVertex[] Build(HeightGrid terrain)
    {
        var mesh = new MeshVertex[(terrain.Width - 1) * (terrain.Height - 1) * 6];
        Rebuild(mesh, terrain, null, null, 0, 0, terrain.Width - 1, terrain.Height - 1);
        return mesh;
    }

    /// <summary>Rewrites the cells around the changed points; gives the vertices rewritten, from the first to the
    /// one after the last.</summary>
    public static (int first, int next) Rebuild(MeshVertex[] terrainMesh, HeightGrid terrain, object? terrainBank, object? terrainShading,
        int dirtyMinX, int dirtyMinY, int dirtyMaxX, int dirtyMaxY)
    {
        int columns = terrain.Width - 1, rows = terrain.Height - 1;
        int left = Math.Max(dirtyMinX - 1, 0), right = Math.Min(dirtyMaxX, columns - 1);
        int bottom = Math.Max(dirtyMinY - 1, 0), top = Math.Min(dirtyMaxY, rows - 1);
        for (var y = bottom; y <= top; y++)
        for (var x = left; x <= right; x++)
        {
            var at = (y * columns + x) * 6;
            Triangle(terrainMesh, at, Point(terrain, x, y), Point(terrain, x + 1, y), Point(terrain, x + 1, y + 1));
            Triangle(terrainMesh, at + 3, Point(terrain, x, y), Point(terrain, x + 1, y + 1), Point(terrain, x, y + 1));
        }
        return (bottom * columns * 6, Math.Min(top + 1, rows) * columns * 6);
    }

    private static (Vector3 Render, byte Height) Point(HeightGrid terrain, int x, int y)
    {
        var cell = (int)terrain.CellSize;
        var height = terrain.RawHeightAt(x, y);
        return (WorldScale.ToRender(new Vec3i(x * cell, y * cell, height * terrain.HeightScale)), height);
    }

    private static void Triangle(MeshVertex[] mesh, int at, (Vector3 Render, byte Height) a, (Vector3 Render, byte Height) b,
        (Vector3 Render, byte Height) c)
    {
        var normal = Vector3.Normalize(Vector3.Cross(b.Render - a.Render, c.Render - a.Render));
        var shade = 0.55f + 0.45f * MathF.Abs(Vector3.Dot(normal, Light));
        var low = new Vector3(0.25f, 0.38f, 0.2f);
        var high = new Vector3(0.78f, 0.72f, 0.58f);
        foreach (var (point, i) in new[] { (a, 0), (b, 1), (c, 2) })
            mesh[at + i] = new MeshVertex(point.Render, Vector3.Lerp(low, high, point.Height / 255f) * shade);
    }
}
