using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using Brirator.Engine.Sim;

namespace Brirator.Engine.Editor;

/// <summary>
/// Lines laid over the ground: each edge is cut into short steps that follow the terrain's height, raised a
/// little so the ground does not hide them. Points go in in world units and come out in render space, two a
/// segment, the way the wireframe draws them.
/// </summary>
internal sealed class DrapedLines(SimWorld world)
{
    /// <summary>The longest step, in world units, between two draped points.</summary>
    private const int Step = 1000;

    /// <summary>How far above the ground a line runs, in world units.</summary>
    private const int Lift = 100;

    /// <summary>The points a circle is drawn through.</summary>
    private const int CircleSides = 48;

    /// <summary>The ground at a world point, lifted, in render space. Read each time, so an edited terrain is followed.</summary>
    public Vector3 OnGround(int x, int y) => WorldScale.ToRender(new Vec3i(x, y, (int)world.Terrain.HeightAtWorld(x, y) + Lift));

    public void AddEdge(List<Vector3> into, Vec3i from, Vec3i to)
    {
        int steps = Math.Max(1, (int)MathF.Ceiling(new Vector2(to.X - from.X, to.Y - from.Y).Length() / Step));
        var last = OnGround(from.X, from.Y);
        for (int step = 1; step <= steps; step++)
        {
            var next = OnGround(from.X + (to.X - from.X) * step / steps, from.Y + (to.Y - from.Y) * step / steps);
            into.Add(last);
            into.Add(next);
            last = next;
        }
    }

    /// <summary>Edges through the points in turn, and back to the first when <paramref name="closed"/>.</summary>
    public void AddPolyline(List<Vector3> into, List<Vec3i> path, bool closed)
    {
        for (int at = 1; at < path.Count; at++)
            AddEdge(into, path[at - 1], path[at]);
        if (closed && path.Count > 2)
            AddEdge(into, path[^1], path[0]);
    }

    public void AddCircle(List<Vector3> into, Vec3i centre, int radius)
    {
        var ring = new List<Vec3i>(CircleSides);
        for (int side = 0; side < CircleSides; side++)
        {
            float angle = MathF.Tau * side / CircleSides;
            ring.Add(new Vec3i(centre.X + (int)(MathF.Cos(angle) * radius), centre.Y + (int)(MathF.Sin(angle) * radius), 0));
        }

        AddPolyline(into, ring, true);
    }

    /// <summary>The box with these two opposite corners.</summary>
    public void AddRectangle(List<Vector3> into, Vec3i a, Vec3i b)
        => AddPolyline(into, [a, new Vec3i(b.X, a.Y, 0), b, new Vec3i(a.X, b.Y, 0)], true);

    /// <summary>A vertical post standing <paramref name="height"/> world units up from the ground.</summary>
    public void AddPost(List<Vector3> into, int x, int y, int height)
    {
        var foot = OnGround(x, y);
        into.Add(foot);
        into.Add(foot + new Vector3(0, WorldScale.DistanceToRender(height), 0));
    }
}
