// Stands in for the members of Silk.NET.Input that the editor calls (the package is not served here);
// EngineWindow feeds them from GLFW's callbacks. Key and MouseButton keep Silk's values, which are GLFW's.
using System.Numerics;

namespace Silk.NET.Input;

public interface IInputContext
{
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
}

public interface IKeyboard
{
    event Action<IKeyboard, Key, int> KeyDown;
    event Action<IKeyboard, Key, int> KeyUp;
    event Action<IKeyboard, char> KeyChar;
    bool IsKeyPressed(Key key);
}

public interface IMouse
{
    ICursor Cursor { get; }
    Vector2 Position { get; }
    event Action<IMouse, MouseButton> MouseDown;
    event Action<IMouse, MouseButton> MouseUp;
    event Action<IMouse, Vector2> MouseMove;
    event Action<IMouse, Vector2> Scroll;
}

public interface ICursor
{
    CursorMode CursorMode { get; set; }
}

public enum CursorMode { Normal, Hidden, Disabled }

public enum MouseButton { Left = 0, Right = 1, Middle = 2 }

public enum Key
{
    Unknown = -1,
    Space = 32,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91, RightBracket = 93,
    Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
    KeypadEnter = 335,
    ShiftLeft = 340, ControlLeft, AltLeft, SuperLeft, ShiftRight, ControlRight, AltRight, SuperRight,
}
