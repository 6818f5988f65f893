// Stands in for the engine's camera (real work): where it stands and looks, and its view and projection in render space.
using System.Numerics;
using Brirator.Engine.Numerics;

namespace Brirator.Engine.Render;

public sealed class Camera
{
    /// <summary>In world units.</summary>
    public Vec3i Position { get; set; }
    /// <summary>Radians: 0 looks north, growing turns west.</summary>
    public float Yaw { get; set; }
    /// <summary>Radians above the horizon.</summary>
    public float Pitch { get; set; }
    public float FieldOfView => MathF.PI / 3f;
    /// <summary>In render units.</summary>
    public float NearPlane { get; set; } = 0.5f;
    public float FarPlane { get; set; } = 1500f;

    internal Vector3 Forward => new(-MathF.Sin(Yaw) * MathF.Cos(Pitch), MathF.Sin(Pitch), -MathF.Cos(Yaw) * MathF.Cos(Pitch));
    internal Vector3 Right => new(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));
    internal Vector3 Up => Vector3.Cross(Right, Forward);

    public Matrix4x4 ViewMatrix
    {
        get
        {
            var eye = WorldScale.ToRender(Position);
            return Matrix4x4.CreateLookAt(eye, eye + Forward, Up);
        }
    }

    public Matrix4x4 ProjectionMatrix(float aspect) =>
        Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView, aspect, NearPlane, FarPlane);

    /// <summary>The ray from the eye through a point of the view, given from -1 to 1 on each axis, Y up.</summary>
    public (Vector3 Origin, Vector3 Direction) ViewportPointToRay(Vector2 point, float aspect)
    {
        var spread = MathF.Tan(FieldOfView / 2f);
        var direction = Forward + Right * (point.X * spread * aspect) + Up * (point.Y * spread);
        return (WorldScale.ToRender(Position), Vector3.Normalize(direction));
    }
}
