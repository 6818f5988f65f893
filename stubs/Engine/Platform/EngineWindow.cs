// Stands in for the engine's window, a plain stand-in for its OS side: a GLFW window with a GL 3.3 core context,
// keyboard and mouse fed from GLFW's callbacks, and a frame loop held to about 60 frames a second (Xvfb has no vsync).
using System.Numerics;
using System.Runtime.InteropServices;
using Silk.NET.Core.Contexts;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Platform;

public sealed unsafe class EngineWindow : IDisposable
{
    private const double FrameSeconds = 1.0 / 60;
    /// <summary>
    /// GLFW callbacks here are function pointers that carry no state, so they reach the last window
    /// opened through this field. Dispose clears it.
    /// </summary>
    private static EngineWindow? s_open;
    private readonly nint _handle;
    private readonly Inputs _input = new();
    private string _title;

    public EngineWindow(HostWindow viewport, string windowTitle)
        : this(windowTitle, viewport.Placement.Size.X, viewport.Placement.Size.Y, viewport.Placement, true) { }

    public EngineWindow(string windowTitle, int width, int height, WindowPlacement? placement, bool resizable)
    {
        if (Glfw.glfwInit() == 0) throw new InvalidOperationException("GLFW could not start: is there a display?");
        Glfw.glfwWindowHint(Glfw.ContextMajor, 3);
        Glfw.glfwWindowHint(Glfw.ContextMinor, 3);
        Glfw.glfwWindowHint(Glfw.Profile, Glfw.CoreProfile);
        Glfw.glfwWindowHint(Glfw.ForwardCompat, 1);
        Glfw.glfwWindowHint(Glfw.Visible, 0);
        Glfw.glfwWindowHint(Glfw.Resizable, resizable ? 1 : 0);
        var size = placement?.Size ?? new Vector2D<int>(width, height);
        _handle = Glfw.glfwCreateWindow(size.X, size.Y, windowTitle, 0, 0);
        if (_handle == 0) throw new InvalidOperationException("GLFW could not open a window with OpenGL 3.3.");
        _title = windowTitle;
        if (placement?.Position is { } at) Glfw.glfwSetWindowPos(_handle, at.X, at.Y);
        if (placement?.Maximized == true) Glfw.glfwMaximizeWindow(_handle);
        Glfw.glfwShowWindow(_handle);
        s_open = this;
        _input.Mouse.Window = _handle;
        Glfw.glfwSetKeyCallback(_handle, &OnKey);
        Glfw.glfwSetCharCallback(_handle, &OnChar);
        Glfw.glfwSetMouseButtonCallback(_handle, &OnButton);
        Glfw.glfwSetCursorPosCallback(_handle, &OnCursor);
        Glfw.glfwSetScrollCallback(_handle, &OnScroll);
        Glfw.glfwSetWindowFocusCallback(_handle, &OnFocus);
        Glfw.glfwSetWindowCloseCallback(_handle, &OnClose);
    }

    public event Action<GL, IInputContext>? Load;
    public event Action<double>? Update;
    public event Action<double, GL>? Render;
    public event Action? Closing;
    public event Action<bool>? FocusChanged;

    /// <summary>Asked when the user closes the window; false keeps it open.</summary>
    public Func<bool>? CloseRequested { get; set; }

    public string Title
    {
        get => _title;
        set => Glfw.glfwSetWindowTitle(_handle, _title = value);
    }

    public Vector2D<int> FramebufferSize
    {
        get
        {
            Glfw.glfwGetFramebufferSize(_handle, out var width, out var height);
            return new(width, height);
        }
    }

    public Vector2D<int> ClientSize
    {
        get
        {
            Glfw.glfwGetWindowSize(_handle, out var width, out var height);
            return new(width, height);
        }
    }

    public WindowPlacement Placement
    {
        get
        {
            Glfw.glfwGetWindowPos(_handle, out var x, out var y);
            return new(new(x, y), ClientSize, Glfw.glfwGetWindowAttrib(_handle, Glfw.Maximized) != 0);
        }
    }

    public WindowView View { get; } = new();

    /// <summary>The content scale the desktop asks of the window: 1 on an ordinary display.</summary>
    internal float ContentScale
    {
        get
        {
            Glfw.glfwGetWindowContentScale(_handle, out var x, out _);
            return x > 0 ? x : 1f;
        }
    }

    public void Run()
    {
        Glfw.glfwMakeContextCurrent(_handle);
        var gl = GL.GetApi(Glfw.glfwGetProcAddress);
        Load?.Invoke(gl, _input);
        var last = Glfw.glfwGetTime();
        while (Glfw.glfwWindowShouldClose(_handle) == 0)
        {
            // Cleared before each poll, so a key pressed and released within one poll reads as
            // held for that frame only.
            _input.Keyboard.Taps.AsSpan().Clear();
            Glfw.glfwPollEvents();
            var now = Glfw.glfwGetTime();
            Update?.Invoke(now - last);
            var size = FramebufferSize;
            gl.Viewport(0, 0, (uint)size.X, (uint)size.Y);
            Render?.Invoke(now - last, gl);
            Glfw.glfwSwapBuffers(_handle);
            last = now;
            var rest = FrameSeconds - (Glfw.glfwGetTime() - now);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        Closing?.Invoke();
    }

    /// <summary>Closes without asking <see cref="CloseRequested"/>; the loop ends after the frame.</summary>
    public void Close() => Glfw.glfwSetWindowShouldClose(_handle, 1);

    public void Minimize() => Glfw.glfwIconifyWindow(_handle);

    public void Raise()
    {
        Glfw.glfwRestoreWindow(_handle);
        Glfw.glfwFocusWindow(_handle);
    }

    public void Dispose()
    {
        Glfw.glfwDestroyWindow(_handle);
        // glfwTerminate also destroys any other GLFW window, and glfwInit must run again before
        // the next window opens.
        Glfw.glfwTerminate();
        s_open = null;
    }

    [UnmanagedCallersOnly]
    private static void OnKey(nint window, int key, int scancode, int action, int mods) => s_open?._input.Keyboard.Take(key, scancode, action);

    [UnmanagedCallersOnly]
    private static void OnChar(nint window, uint codepoint)
    {
        // GLFW reports whole codepoints. Those past U+FFFF are dropped here rather than sent as
        // surrogate pairs.
        if (codepoint <= char.MaxValue) s_open?._input.Keyboard.Typed((char)codepoint);
    }

    [UnmanagedCallersOnly]
    private static void OnButton(nint window, int button, int action, int mods) => s_open?._input.Mouse.Take((MouseButton)button, action);

    [UnmanagedCallersOnly]
    private static void OnCursor(nint window, double x, double y) => s_open?._input.Mouse.Moved(new((float)x, (float)y));

    [UnmanagedCallersOnly]
    private static void OnScroll(nint window, double x, double y) => s_open?._input.Mouse.Scrolled(new((float)x, (float)y));

    [UnmanagedCallersOnly]
    private static void OnFocus(nint window, int focused) => s_open?.FocusChanged?.Invoke(focused != 0);

    [UnmanagedCallersOnly]
    private static void OnClose(nint window)
    {
        // GLFW has already set the should-close flag when this runs, so clearing it is what keeps
        // the window open.
        if (s_open?.CloseRequested is { } ask && !ask()) Glfw.glfwSetWindowShouldClose(window, 0);
    }

    private sealed class Inputs : IInputContext
    {
        public readonly Keyboard Keyboard = new();
        public readonly Mouse Mouse = new();
        public IReadOnlyList<IKeyboard> Keyboards => [Keyboard];
        public IReadOnlyList<IMouse> Mice => [Mouse];
    }

    private sealed class Keyboard : IKeyboard
    {
        private readonly bool[] _down = new bool[512];
        // Keys pressed or released since the last poll: a key down at any time during a frame reads as held that frame.
        public readonly bool[] Taps = new bool[512];
        public event Action<IKeyboard, Key, int>? KeyDown;
        public event Action<IKeyboard, Key, int>? KeyUp;
        public event Action<IKeyboard, char>? KeyChar;

        public bool IsKeyPressed(Key key) => key >= 0 && (int)key < _down.Length && (_down[(int)key] || Taps[(int)key]);

        public void Take(int key, int scancode, int action)
        {
            // GLFW's unknown key is -1 and its repeat action lies above press, so both are
            // dropped. A held key raises KeyDown only once.
            if (key < 0 || key >= _down.Length || action > Glfw.Press) return;
            _down[key] = action == Glfw.Press;
            Taps[key] = true;
            if (action == Glfw.Press)
            {
                KeyDown?.Invoke(this, (Key)key, scancode);
            }
            else KeyUp?.Invoke(this, (Key)key, scancode);
        }

        public void Typed(char c) => KeyChar?.Invoke(this, c);
    }

    private sealed class Mouse : IMouse, ICursor
    {
        private CursorMode _mode;
        public nint Window;
        public ICursor Cursor => this;
        public Vector2 Position { get; private set; }
        public event Action<IMouse, MouseButton>? MouseDown;
        public event Action<IMouse, MouseButton>? MouseUp;
        public event Action<IMouse, Vector2>? MouseMove;
        public event Action<IMouse, Vector2>? Scroll;

        public CursorMode CursorMode
        {
            get => _mode;
            // Raw and any other mode fall to the normal cursor.
            set => Glfw.glfwSetInputMode(Window, Glfw.Cursor, (_mode = value) switch
            {
                CursorMode.Hidden => Glfw.CursorHidden,
                CursorMode.Disabled => Glfw.CursorDisabled,
                _ => Glfw.CursorNormal,
            });
        }

        public void Take(MouseButton button, int action)
        {
            if (action == Glfw.Press) MouseDown?.Invoke(this, button);
            else MouseUp?.Invoke(this, button);
        }

        public void Moved(Vector2 position)
        {
            Position = position;
            MouseMove?.Invoke(this, position);
        }

        public void Scrolled(Vector2 offset) => Scroll?.Invoke(this, offset);
    }
}

/// <summary>The window's native handles: none that the editor can use here.</summary>
public sealed class WindowView
{
    public INativeWindow? Native => null;
}
