using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// What a point on the screen hits: a placed object by the sphere around it, else a shown waypoint, else a
/// shown trigger area under the ground it points at. Rays are cast in render space (Y up); the ground is found
/// by walking the ray until it falls below the terrain.
/// </summary>
internal sealed class ScenePicker
{
    /// <summary>How far off the ray a waypoint may lie and still be hit, per unit along it: about ten pixels.</summary>
    private const float WaypointReach = 0.012f;

    private readonly MissionScene _scene;
    private readonly MissionIndex _index;
    private readonly MissionOverlay _overlay;
    private readonly Dictionary<SceneObject, Pickable> _pickables = new(ReferenceEqualityComparer.Instance);

    public ScenePicker(MissionScene scene, MissionIndex sceneIndex, MissionOverlay overlay)
    {
        _scene = scene;
        _index = sceneIndex;
        _overlay = overlay;
        Rebuild(sceneIndex.Objects);
    }

    /// <summary>Every object in the scene that can be hit.</summary>
    public IReadOnlyCollection<Pickable> Pickables => _pickables.Values;

    public Pickable? PickableOf(SceneObject placed) => _pickables.GetValueOrDefault(placed);

    /// <summary>Takes the placed objects again, leaving out those a group keeps off the scene.</summary>
    public void Rebuild(IReadOnlyList<SceneObject> objects)
    {
        _pickables.Clear();
        foreach (var placed in objects.Where(_index.InScene))
        {
            float radius = placed.Object.HitRadius / WorldScale.UnitsPerRender;
            _pickables[placed] = new Pickable(placed, new Vector3(0, radius, 0), radius);
        }
    }

    /// <summary>Follows an object that moved or turned.</summary>
    public void Move(SceneObject sceneObject)
    {
        if (_pickables.TryGetValue(sceneObject, out var pickable))
            pickable.CenterRender = Vector3.Transform(pickable.LocalCenter, MissionScene.TransformOf(sceneObject));
    }

    public EditorSelection? Pick(Camera camera, Vector2 position, Vector2 viewport, EditorSettings settings)
    {
        var (origin, direction) = Ray(camera, position, viewport);
        Pickable? hit = null;
        float nearest = float.MaxValue;
        foreach (var pickable in _pickables.Values)
        {
            // The nearest approach of the ray to the centre, in front of the camera, within the radius.
            var along = Vector3.Dot(pickable.CenterRender - origin, direction);
            if (along > 0 && along < nearest
                && Vector3.DistanceSquared(origin + direction * along, pickable.CenterRender) <= pickable.RadiusRender * pickable.RadiusRender)
            {
                hit = pickable;
                nearest = along;
            }
        }

        if (hit != null) return _index.SelectionOf(hit.SceneObject);

        if (settings.ShowRoutes)
        {
            EditorSelection? waypoint = null;
            foreach (var route in _index.Routes)
                for (int at = 0; at < route.Points.Count; at++)
                {
                    var point = _overlay.Drape.OnGround(route.Points[at].X, route.Points[at].Y);
                    var along = Vector3.Dot(point - origin, direction);
                    if (along > 0 && along < nearest
                        && Vector3.Distance(origin + direction * along, point) <= along * WaypointReach)
                    {
                        waypoint = new RouteSelection(route.Guid, at);
                        nearest = along;
                    }
                }

            if (waypoint != null) return waypoint;
        }

        if (settings.ShowTriggerAreas && GroundAt(camera, position, viewport) is { } ground)
            foreach (var planned in _index.Areas)
                if (Inside(planned.Area, ground))
                    return new AreaSelection(planned.Guid);
        return null;
    }

    private static bool Inside(MissionTriggerArea area, Vec3i point) => area.Shape == MissionTriggerShape.Rectangle
        ? point.X >= Math.Min(area.A.X, area.B.X) && point.X <= Math.Max(area.A.X, area.B.X)
          && point.Y >= Math.Min(area.A.Y, area.B.Y) && point.Y <= Math.Max(area.A.Y, area.B.Y)
        : new Vector2(point.X - area.A.X, point.Y - area.A.Y).Length() <= area.Radius;

    /// <summary>The ground the point on the screen looks at, or null where the ray leaves the terrain or the view first.</summary>
    public Vec3i? GroundAt(Camera camera, Vector2 position, Vector2 viewport)
    {
        var (origin, direction) = Ray(camera, position, viewport);
        var terrain = _scene.World.Terrain;
        bool Below(float along, out Vec3i at)
        {
            var render = origin + direction * along;
            // Render (x, y, z) is map (x, -z, y) times the scale.
            int x = (int)(render.X * WorldScale.UnitsPerRender), y = (int)(-render.Z * WorldScale.UnitsPerRender);
            at = new Vec3i(x, y, 0);
            if (x < 0 || y < 0 || x >= terrain.WorldWidth || y >= terrain.WorldHeight) return false;
            at = at with { Z = terrain.HeightAtWorld(x, y) };
            return render.Y * WorldScale.UnitsPerRender <= at.Z;
        }

        float before = 0;
        for (float along = 0; along <= camera.FarPlane; along += 0.25f + along * 0.005f)
        {
            if (!Below(along, out var at))
            {
                before = along;
                continue;
            }

            // Halved down to where the ray meets the ground.
            float after = along;
            for (int step = 0; step < 12; step++)
            {
                float middle = (before + after) / 2;
                if (Below(middle, out var nearer)) { after = middle; at = nearer; }
                else before = middle;
            }

            return at;
        }

        return null;
    }

    /// <summary>The pointer as a ray in render space, through the camera's pixel under it.</summary>
    private static (Vector3 Origin, Vector3 Direction) Ray(Camera camera, Vector2 pointer, Vector2 viewport)
    {
        var ndc = new Vector2(pointer.X / viewport.X * 2f - 1f, 1f - pointer.Y / viewport.Y * 2f);
        var (origin, direction) = camera.ViewportPointToRay(ndc, viewport.X / MathF.Max(viewport.Y, 1f));
        return (origin, Vector3.Normalize(direction));
    }
}
