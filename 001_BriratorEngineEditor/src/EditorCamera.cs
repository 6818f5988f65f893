using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using Silk.NET.Input;

namespace Brirator.Engine.Editor;

/// <summary>
/// The editor's free camera, in map units (Z up): it flies with the keys and looks with the mouse, or looks
/// straight down over the map and slides across it. A heading of 0 looks along +Y, as the mission's headings do.
/// </summary>
internal sealed class EditorCamera
{
    /// <summary>Map units a second, and how much faster Shift flies.</summary>
    private const float Speed = 12000f, Boost = 5f;

    /// <summary>Radians of turn per pixel of mouse motion.</summary>
    private const float LookRate = 0.003f;

    private const float MaxPitch = 1.55f;

    /// <summary>The pitch the mission's own camera is given: a little down.</summary>
    private const float StartPitch = -0.35f;

    private Vector3 _position;
    private float _yaw;
    private float _pitch = StartPitch;
    // Where flying left off, to come back to when top-down ends.
    private (Vector3 Position, float Yaw, float Pitch) _flying;

    public bool TopDown { get; private set; }

    public Vector3 WorldPosition => _position;

    private Vector3 Forward => new(-MathF.Sin(_yaw) * MathF.Cos(_pitch), MathF.Cos(_yaw) * MathF.Cos(_pitch), MathF.Sin(_pitch));

    /// <param name="keys">Whether the movement keys are the camera's this frame.</param>
    public void Update(double deltaSeconds, IKeyboard? keyboard, Vector2 lookDelta, bool looking, bool keys)
    {
        if (looking && !TopDown)
        {
            _yaw -= lookDelta.X * LookRate;
            _pitch = Math.Clamp(_pitch - lookDelta.Y * LookRate, -MaxPitch, MaxPitch);
        }

        if (!keys || keyboard == null) return;
        bool Held(Key one, Key other) => keyboard.IsKeyPressed(one) || keyboard.IsKeyPressed(other);
        float ahead = (Held(Key.W, Key.Up) ? 1 : 0) - (Held(Key.S, Key.Down) ? 1 : 0);
        float right = (Held(Key.D, Key.Right) ? 1 : 0) - (Held(Key.A, Key.Left) ? 1 : 0);
        float up = (keyboard.IsKeyPressed(Key.E) ? 1 : 0) - (keyboard.IsKeyPressed(Key.Q) ? 1 : 0);
        float step = (float)deltaSeconds * Speed * (Held(Key.ShiftLeft, Key.ShiftRight) ? Boost : 1f);
        // Top-down slides over the map, faster the higher it stands; flying goes where it looks.
        if (TopDown) step *= MathF.Max(1f, _position.Z / 20000f);
        var forward = TopDown ? new Vector3(-MathF.Sin(_yaw), MathF.Cos(_yaw), 0) : Forward;
        var side = new Vector3(MathF.Cos(_yaw), MathF.Sin(_yaw), 0);
        _position += (forward * ahead + side * right + Vector3.UnitZ * up) * step;
    }

    public void ApplyTo(Camera camera)
    {
        camera.Position = new Vec3i((int)_position.X, (int)_position.Y, (int)_position.Z);
        camera.Yaw = _yaw;
        camera.Pitch = TopDown ? -MathF.PI / 2f : _pitch;
    }

    /// <summary>Looks straight down on <paramref name="centre"/> from <paramref name="height"/>, north up.</summary>
    public void EnterTopDown(Vector3 centre, float height)
    {
        if (!TopDown) _flying = (_position, _yaw, _pitch);
        TopDown = true;
        _position = new Vector3(centre.X, centre.Y, centre.Z + height);
        _yaw = 0;
    }

    public void LeaveTopDown()
    {
        if (!TopDown) return;
        TopDown = false;
        (_position, _yaw, _pitch) = _flying;
    }

    /// <summary>Backs off along the view until a sphere fills it, at most <paramref name="farthest"/> away.</summary>
    public void Frame(Vector3 centre, float radius, float fieldOfView, float farthest)
    {
        float distance = MathF.Min(radius / MathF.Sin(fieldOfView / 2f), farthest);
        _position = TopDown ? centre + Vector3.UnitZ * distance : centre - Forward * distance;
    }

    /// <summary>Moves with the ground under it, flying and top-down alike.</summary>
    public void Shift(Vector3 by)
    {
        _position += by;
        _flying.Position += by;
    }

    /// <summary>Flies again from the mission's own camera.</summary>
    public void ResetTo(Vec3i position, int heading)
    {
        TopDown = false;
        _position = new Vector3(position.X, position.Y, position.Z);
        _yaw = BinaryAngle.ToRadians(heading);
        _pitch = StartPitch;
    }
}
