// Stands in for the engine's gamepad pointer and the install's joystick map (plain stand-in): no gamepad is read here,
// so the pointer is the mouse and no pad button is ever held.
using System.Numerics;
using Silk.NET.Input;
using Silk.NET.Maths;

namespace Brirator.Engine.Input;

public sealed class GamepadPointer
{
    public PadPointerSettings? Settings { get; set; }
    public bool ClickHeld => false;
    public bool RightClickHeld => false;
    /// <summary>Where the pad points, when it drives the pointer: never here.</summary>
    public Vector2? Override => null;

    public Vector2 PositionOf(IMouse mouse) => Override ?? mouse.Position;

    public void Update(IInputContext input, IMouse? mouse, Vector2D<int> clientSize, double deltaSeconds, bool focused, bool moves) { }
}

/// <summary>How a pad moves the pointer; no pad is read here.</summary>
public sealed record PadPointerSettings;

public sealed record JoystickMap(PadPointerSettings? Mouse);

public static class JoystickMapFile
{
    public static JoystickMap LoadIn(string installData) => new(null);
}
