using System.Numerics;
using System.Runtime.InteropServices;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;

namespace Brirator.Engine.Editor;

/// <summary>
/// What the editor draws and drags to move a selected record in the world view: three axis arrows and a flat
/// plane at the record's own height, or a diamond for a radius. A plane drag keeps the record on the height it
/// was grabbed at; an arrow drag carries it along its own axis.
/// </summary>
internal sealed class MoveGizmo
{
    /// <summary>Gizmo arrow length as a fraction of its distance from the camera: far points keep their arrows.</summary>
    private const float LengthPerDistance = 0.15f;

    /// <summary>The plane's inner and outer edges as a fraction of the arrow length: away from every arrow root.</summary>
    private const float PlaneNear = 0.3f;
    private const float PlaneFar = 0.55f;

    /// <summary>Hit slack around an arrow or the plane, in screen pixels.</summary>
    private const float GrabPixels = 8f;

    /// <summary>Half the radius handle's span, as a fraction of its arrows' length.</summary>
    private const float DiamondSize = 0.08f;

    private static readonly Vector3 XColor = new(0.95f, 0.30f, 0.30f);
    private static readonly Vector3 YColor = new(0.35f, 0.90f, 0.35f);
    private static readonly Vector3 ZColor = new(0.35f, 0.55f, 1.00f);
    private static readonly Vector3 PlaneColor = new(1.00f, 0.85f, 0.10f);
    private static readonly Vector3 HotColor = new(1.00f, 1.00f, 0.60f);
    private static readonly Vector3 RadiusColor = new(0.30f, 0.90f, 0.95f);

    // World directions: an arrow drawn at angle a on the ground is the direction at angle a from east, counter-clockwise.
    private static readonly Vector3 WorldX = Vector3.UnitX;
    /// <summary>
    /// These are the game axes in render space: the game's Y runs along render -Z and its height
    /// along render Y. Drag maps a displacement back the same way.
    /// </summary>
    private static readonly Vector3 WorldY = -Vector3.UnitZ;
    private static readonly Vector3 WorldZ = Vector3.UnitY;

    /// <summary>
    /// _start is the record's position at the grab. _origin is the handle origin in render units.
    /// _grab and _grabAlong are the plane and axis hits the drag is measured from. _current is the
    /// last position handed to the preview.
    /// </summary>
    private Handle _dragging;
    private MoveTarget? _target;
    private Vec3i _start;
    private Vector3 _origin;
    private Vector3 _grab;
    private float _grabAlong;
    private Vec3i _current;

    public MoveGizmo(SelectionState selection, PointMover mover)
    {
        _selection = selection;
        _mover = mover;
    }

    private readonly SelectionState _selection;
    private readonly PointMover _mover;

    public bool Dragging => _dragging != Handle.None;

    /// <summary>Whatever the selection holds that can be moved in this editor.</summary>
    private IReadOnlyList<MoveTarget> Movables => _mover.TargetsOf(_selection.Current);

    /// <summary>Draws every movable target's gizmo; while a drag lasts, only the held one is drawn.</summary>
    public void Draw(WireframeRenderer wireframe, Camera camera, float aspect, Vector2 pointer, Vector2 viewport)
    {
        // During a drag the held target is drawn, not the selection's, because TryBegin may have
        // swapped it for a copy carrying Detach or Carry.
        if (_target is not null)
        {
            DrawTarget(wireframe, camera, aspect, _target, _dragging);
            return;
        }

        IReadOnlyList<MoveTarget> targets = Movables;
        (MoveTarget? held, Handle under) = HandleUnder(camera, targets, pointer, viewport);
        foreach (MoveTarget target in targets)
        {
            // Only the instance HandleUnder returned is lit, so equal records elsewhere in the
            // list stay unlit.
            DrawTarget(wireframe, camera, aspect, target, ReferenceEquals(target, held) ? under : Handle.None);
        }
    }

    /// <summary>One target's gizmo: three arrows where its own height counts and the plane, or a single diamond for a radius.</summary>
    private void DrawTarget(WireframeRenderer wireframe, Camera camera, float aspect, MoveTarget target, Handle hot)
    {
        Vector3 origin = _mover.HandleOrigin(target);
        // Arrows scale with distance from the camera, so they keep their screen size: at 20 render
        // units away they are 3 long.
        float length = Length(camera, origin);

        if (target is AreaRadiusTarget)
        {
            DrawDiamond(wireframe, camera, aspect, origin, length, hot == Handle.Radius ? HotColor : RadiusColor);
            return;
        }

        DrawArrow(wireframe, camera, aspect, origin, WorldX, length, hot == Handle.X ? HotColor : XColor);
        DrawArrow(wireframe, camera, aspect, origin, WorldY, length, hot == Handle.Y ? HotColor : YColor);
        // Only where the target's height is its own.
        if (_mover.HasOwnHeight(target))
        {
            DrawArrow(wireframe, camera, aspect, origin, WorldZ, length, hot == Handle.Z ? HotColor : ZColor);
        }

        // The plane's outline as line pairs around its four corners.
        List<Vector3> ring = [];
        Vector3[] corners = PlaneCorners(origin, length);
        // Four corners become four line pairs; the modulo closes the last edge back to the first
        // corner.
        for (int index = 0; index < corners.Length; index++)
        {
            ring.Add(corners[index]);
            ring.Add(corners[(index + 1) % corners.Length]);
        }

        wireframe.DrawLines(camera, CollectionsMarshal.AsSpan(ring), hot == Handle.Plane ? HotColor : PlaneColor, aspect);
    }

    /// <summary>Starts a drag where a gizmo handle is under the cursor; false where none is.</summary>
    public bool TryBegin(Camera camera, Vector2 pointer, Vector2 viewport, bool detach, bool carry)
    {
        (MoveTarget? held, Handle handle) = HandleUnder(camera, Movables, pointer, viewport);
        if (held is null || handle == Handle.None)
        {
            return false;
        }

        // A detached waypoint, group or area corner is told so; a group is also told whether it is carried.
        held = held switch
        {
            WaypointTarget waypoint when detach => waypoint with { Detach = true },
            GroupTarget group => group with { Detach = detach, Carry = carry },
            AreaCornerTarget corner when detach => corner with { Detach = true },
            _ => held,
        };

        // The origin is fixed at the grab, and its Y is the plane height for the whole drag.
        _origin = _mover.HandleOrigin(held);
        (Vector3 Origin, Vector3 Direction) ray = Ray(camera, pointer, viewport);
        if (handle is Handle.X or Handle.Y or Handle.Z)
        {
            Vector3 axis = Axis(handle);
            float? along = Along(ray, _origin, axis);
            // An arrow lying almost along the pointer ray has no usable closest point, so no drag
            // starts.
            if (along is null)
            {
                return false;
            }

            _grabAlong = along.Value;
        }
        else
        {
            Vector3? hit = OnPlane(ray, _origin.Y);
            if (hit is null)
            {
                return false;
            }

            _grab = hit.Value;
        }

        // Drag state is set only once a hit is found, so a failed begin leaves the gizmo idle.
        _dragging = handle;
        _target = held;
        _start = _mover.PositionOf(held);
        _current = _start;
        return true;
    }

    /// <summary>Carries the record by how far the pointer has moved since the grab, along the axis for an arrow and across the plane for the plane or radius.</summary>
    public void Drag(Camera camera, Vector2 pointer, Vector2 viewport)
    {
        // Drag does nothing unless TryBegin succeeded.
        if (_target is null)
        {
            return;
        }

        (Vector3 Origin, Vector3 Direction) ray = Ray(camera, pointer, viewport);
        Vector3 displacement;

        // The plane and the radius slide at the height they were grabbed at; an arrow moves along its own axis.
        if (_dragging is Handle.Plane or Handle.Radius)
        {
            Vector3? hit = OnPlane(ray, _origin.Y);
            // A ray that misses the plane leaves the last preview where it is.
            if (hit is null)
            {
                return;
            }

            // The displacement is measured from the grab point, not the origin, so the record does
            // not jump to the cursor.
            displacement = hit.Value - _grab;
        }
        else
        {
            float? along = Along(ray, _origin, Axis(_dragging));
            if (along is null)
            {
                return;
            }

            displacement = Axis(_dragging) * (along.Value - _grabAlong);
        }

        // Every frame starts again from _start, so rounding never builds up. Moving 0.3 render
        // units east adds round(0.3 × 166.66667) = 50 to X.
        int x = _start.X + (int)MathF.Round(displacement.X * 166.66667f);
        int y = _start.Y + (int)MathF.Round(-displacement.Z * 166.66667f);
        int z = _start.Z + (int)MathF.Round(displacement.Y * 166.66667f);
        // Whatever Standing returns is what gets previewed and later committed.
        _current = _mover.Standing(_target, x, y, z);
        _mover.Preview(_target, _current);
    }

    /// <summary>
    /// Whether the drag changed anything and the holder should keep the edit; either way the drag is over.
    /// </summary>
    public bool End()
    {
        // A drag that ends where it started is cancelled, not committed, and End reports no
        // change.
        bool moved = _target is not null && _current != _start;
        if (moved)
        {
            _mover.Commit(_target!, _start, _current.X, _current.Y, _current.Z);
        }
        else if (_target is not null)
        {
            _mover.Cancel(_target, _start);
        }

        _dragging = Handle.None;
        _target = null;
        return moved;
    }

    /// <summary>The handle under the cursor among the given targets' gizmos, the first found if two sit at the same screen point.</summary>
    private (MoveTarget? Target, Handle Handle) HandleUnder(Camera camera, IReadOnlyList<MoveTarget> targets, Vector2 pointer, Vector2 viewport)
    {
        foreach (MoveTarget target in targets)
        {
            Handle handle = HandleAt(camera, target, pointer, viewport);
            if (handle != Handle.None)
            {
                return (target, handle);
            }
        }

        return (null, Handle.None);
    }

    /// <summary>The handle under the cursor, none where no arrow or the plane is hit.</summary>
    private Handle HandleAt(Camera camera, MoveTarget target, Vector2 pointer, Vector2 viewport)
    {
        Vector3 origin = _mover.HandleOrigin(target);
        float length = Length(camera, origin);
        Projection projection = new(camera, viewport);

        // A radius has no plane and no axis to start one from, so the diamond is all there is.
        if (target is AreaRadiusTarget)
        {
            // Nothing is hit where the origin or the diamond's east point lies behind the camera.
            if (projection.ToScreen(origin) is not { } at || projection.ToScreen(origin + (WorldX * length * DiamondSize)) is not { } beyond)
            {
                return Handle.None;
            }

            // The hit circle is the diamond's projected half-span, but never under GrabPixels: a 5
            // px diamond is still grabbed 8 px out.
            float diamondSlack = MathF.Max(Vector2.Distance(at, beyond), GrabPixels);
            return Vector2.Distance(pointer, at) <= diamondSlack ? Handle.Radius : Handle.None;
        }

        // The plane is tested before the arrows, so it wins where they overlap on screen.
        Vector3? on = OnPlane(Ray(camera, pointer, viewport), origin.Y);
        if (on is { } plane)
        {
            // These are the hit's offsets east and north of the origin. With a length of 10, the
            // plane square spans 3 to 5.5 on both.
            float near = Vector3.Dot(plane - origin, WorldX);
            float far = Vector3.Dot(plane - origin, WorldY);
            float reach = length * PlaneNear;
            float stop = length * PlaneFar;
            if (near >= reach && near <= stop && far >= reach && far <= stop)
            {
                return Handle.Plane;
            }
        }

        // Otherwise the arrow nearest on screen within the slack.
        Handle nearest = Handle.None;
        // The slack shrinks to each hit, so the nearest arrow within 8 px wins. On a tie, the
        // earlier of X, Y and Z keeps it.
        float slack = GrabPixels;
        foreach (Handle handle in new[] { Handle.X, Handle.Y, Handle.Z })
        {
            // No Z arrow where the point's height is not the record's own.
            if (handle == Handle.Z && !_mover.HasOwnHeight(target))
            {
                continue;
            }

            if (projection.ToScreen(origin) is not { } tail ||
                projection.ToScreen(origin + (Axis(handle) * length)) is not { } head)
            {
                continue;
            }

            float distance = DistanceToSegment(pointer, tail, head);
            if (distance < slack)
            {
                slack = distance;
                nearest = handle;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Any handle other than X and Y maps to the vertical axis.
    /// </summary>
    private static Vector3 Axis(Handle handle) => handle switch
    {
        Handle.X => WorldX,
        Handle.Y => WorldY,
        _ => WorldZ,
    };

    /// <summary>
    /// How long the arrows are drawn at this camera distance, in render units.
    /// </summary>
    private static float Length(Camera camera, Vector3 origin) =>
        Vector3.Distance(WorldScale.ToRender(camera.Position), origin) * LengthPerDistance;

    /// <summary>The four corners of the flat plane, at one height, between PlaneNear and PlaneFar out along each axis.</summary>
    private static Vector3[] PlaneCorners(Vector3 origin, float length) =>
    [
        origin + ((WorldX * PlaneNear + WorldY * PlaneNear) * length), origin + ((WorldX * PlaneFar + WorldY * PlaneNear) * length),
        origin + ((WorldX * PlaneFar + WorldY * PlaneFar) * length), origin + ((WorldX * PlaneNear + WorldY * PlaneFar) * length),
    ];

    /// <summary>A diamond of four lines at one height, the radius handle's drawing.</summary>
    private static void DrawDiamond(
        WireframeRenderer wireframe, Camera camera, float aspect, Vector3 origin, float length, Vector3 color)
    {
        float reach = length * DiamondSize;
        Vector3 east = origin + WorldX * reach;
        Vector3 north = origin + WorldY * reach;
        Vector3 west = origin - WorldX * reach;
        Vector3 south = origin - WorldY * reach;
        Span<Vector3> ring = stackalloc Vector3[8]
        {
            east, north, north, west, west, south, south, east,
        };

        wireframe.DrawLines(camera, ring, color, aspect);
    }

    /// <summary>An arrow out along the axis with a two-line head where it ends, drawn as consecutive line pairs.</summary>
    private static void DrawArrow(
        WireframeRenderer wireframe, Camera camera, float aspect,
        Vector3 origin, Vector3 axis, float length, Vector3 color)
    {
        Vector3 tip = origin + (axis * length);
        // The head splays across a direction that is not the axis: UnitX for the vertical arrow,
        // UnitY for the flat ones.
        Vector3 side = MathF.Abs(axis.Y) > 0.5f ? Vector3.UnitX : Vector3.UnitY;
        // The head reuses the 0.15 fraction: an arrow of length 10 has a head 1.5 long, reaching
        // 0.6 to each side.
        Vector3 head = tip - (axis * length * LengthPerDistance);

        Span<Vector3> arrow = stackalloc Vector3[6]
        {
            origin, tip,
            tip, head + (side * length * 0.06f),
            tip, head - (side * length * 0.06f)
        };
        wireframe.DrawLines(camera, arrow, color, aspect);
    }

    /// <summary>The pointer as a ray out into the world, the way the camera looks through that pixel.</summary>
    private static (Vector3 Origin, Vector3 Direction) Ray(Camera camera, Vector2 pointer, Vector2 viewport)
    {
        // Pixels become -1 to 1 device coordinates, with Y flipped because pixel rows grow
        // downwards. A pointer at 200 in an 800-wide view gives -0.5.
        float x = (pointer.X / viewport.X * 2f) - 1f;
        float y = 1f - (pointer.Y / viewport.Y * 2f);
        // The height is floored at 1 so a collapsed panel cannot divide by zero; Projection uses
        // the same aspect.
        return camera.ViewportPointToRay(new Vector2(x, y), viewport.X / MathF.Max(viewport.Y, 1f));
    }

    /// <summary>Where the ray meets the horizontal plane at that height, none when it runs parallel or behind.</summary>
    private static Vector3? OnPlane((Vector3 Origin, Vector3 Direction) ray, float height)
    {
        // A near-horizontal ray gives no hit rather than a point far away.
        if (MathF.Abs(ray.Direction.Y) < 0.00001f)
        {
            return null;
        }

        // A ray starting at height 10 and falling 0.5 per unit reaches height 2 after 16. A
        // negative distance means the plane is behind the camera.
        float distance = (height - ray.Origin.Y) / ray.Direction.Y;
        return distance > 0f ? ray.Origin + (ray.Direction * distance) : null;
    }

    /// <summary>
    /// How far along the axis the ray comes closest to it, none when the two run parallel.
    /// </summary>
    private static float? Along((Vector3 Origin, Vector3 Direction) ray, Vector3 origin, Vector3 axis)
    {
        // This is the closest approach of two lines, written for an axis and ray direction of unit
        // length. The denominator is 1 minus the squared cosine of their angle, which falls under
        // 0.0001 within about 0.57° of parallel.
        Vector3 reach = origin - ray.Origin;
        float axisRay = Vector3.Dot(axis, ray.Direction);
        float spread = 1 - (axisRay * axisRay);
        if (spread < 0.0001f)
        {
            return null;
        }

        float axisReach = Vector3.Dot(axis, reach);
        float rayReach = Vector3.Dot(ray.Direction, reach);
        // The result is the distance from the origin along the axis in render units; Drag compares
        // it with the value taken at the grab.
        return ((axisRay * rayReach) - axisReach) / spread;
    }

    private static float DistanceToSegment(Vector2 point, Vector2 from, Vector2 to)
    {
        Vector2 direction = to - from;
        float length = direction.LengthSquared();
        // A zero-length segment, such as an arrow seen end on, measures to its tail.
        float along = length > 0f ? Math.Clamp(Vector2.Dot(point - from, direction) / length, 0f, 1f) : 0f;
        return Vector2.Distance(point, from + (direction * along));
    }

    /// <summary>Where a world point lands on the panel's own pixels.</summary>
    private readonly struct Projection
    {
        private readonly Matrix4x4 _viewProjection;
        private readonly Vector2 _viewport;

        public Projection(Camera camera, Vector2 viewport)
        {
            _viewport = viewport;
            // System.Numerics uses row vectors, so this order takes a point from world to view and
            // then to clip space.
            _viewProjection = camera.ViewMatrix * camera.ProjectionMatrix(viewport.X / MathF.Max(viewport.Y, 1f));
        }

        public Vector2? ToScreen(Vector3 render)
        {
            Vector4 clip = Vector4.Transform(new Vector4(render, 1f), _viewProjection);
            // Points at or behind the camera plane have no screen position.
            if (clip.W <= 0f)
            {
                return null;
            }

            return new Vector2(
                ((clip.X / clip.W * 0.5f) + 0.5f) * _viewport.X,
                (0.5f - (clip.Y / clip.W * 0.5f)) * _viewport.Y);
        }
    }

    private enum Handle
    {
        /// <summary>
        /// None is the default value, so a new gizmo is not dragging.
        /// </summary>
        None,
        X,
        Y,
        Z,
        Plane,
        Radius,
    }
}
