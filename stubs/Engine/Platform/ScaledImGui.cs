// Stands in for the engine's ImGui host (plain stand-in for its renderer): ImGui's context with fonts from TTF files,
// its IO fed from the window's keyboard and mouse, and its draw data drawn by a small OpenGL 3 renderer.
using System.Numerics;
using Brirator.Engine.Gl;
using ImGuiNET;
using Silk.NET.Input;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Platform;

public sealed unsafe class ScaledImGui : IDisposable
{
    private const float FontSize = 16f, HeadingSize = 22f, TooltipWidth = 420f;
    private static float s_scale = 1f;
    private readonly GL _gl;
    private readonly EngineWindow _window;
    private readonly uint _program, _vao, _vbo, _ebo, _fontTexture;
    private readonly int _projection;
    private (bool, bool) _held;

    public ScaledImGui(GL gl, EngineWindow window, IInputContext input, string fontPath, string? italicFontPath, string? boldFontPath)
    {
        _gl = gl;
        _window = window;
        s_scale = window.ContentScale;
        ImGui.CreateContext();
        var io = ImGui.GetIO();
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset;
        ImGui.GetStyle().ScaleAllSizes(s_scale);
        io.Fonts.AddFontFromFileTTF(fontPath, FontSize * s_scale);
        ItalicFont = Font(italicFontPath, FontSize);
        BoldFont = Font(boldFontPath, FontSize);
        RadialFont = Font(boldFontPath ?? fontPath, HeadingSize);

        window.FocusChanged += io.AddFocusEvent;
        foreach (var keyboard in input.Keyboards)
        {
            keyboard.KeyDown += (_, key, _) => KeyEvent(io, key, true);
            keyboard.KeyUp += (_, key, _) => KeyEvent(io, key, false);
            keyboard.KeyChar += (_, c) => io.AddInputCharacter(c);
        }
        foreach (var mouse in input.Mice)
        {
            mouse.MouseDown += (_, button) => io.AddMouseButtonEvent((int)button, true);
            mouse.MouseUp += (_, button) => io.AddMouseButtonEvent((int)button, false);
            mouse.MouseMove += (_, at) => io.AddMousePosEvent(at.X, at.Y);
            mouse.Scroll += (_, by) => io.AddMouseWheelEvent(by.X, by.Y);
        }

        _program = Shaders.Build(gl,
            "layout(location=0) in vec2 p; layout(location=1) in vec2 t; layout(location=2) in vec4 c;" +
            "uniform mat4 m; out vec2 ft; out vec4 fc; void main() { ft = t; fc = c; gl_Position = m * vec4(p, 0, 1); }",
            "in vec2 ft; in vec4 fc; uniform sampler2D s; out vec4 o; void main() { o = fc * texture(s, ft); }");
        _projection = gl.GetUniformLocation(_program, "m");
        _vao = gl.GenVertexArray();
        _vbo = gl.GenBuffer();
        _ebo = gl.GenBuffer();
        gl.BindVertexArray(_vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _ebo);
        var stride = (uint)sizeof(ImDrawVert);
        gl.EnableVertexAttribArray(0);
        gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, (void*)0);
        gl.EnableVertexAttribArray(1);
        gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, (void*)8);
        gl.EnableVertexAttribArray(2);
        gl.VertexAttribPointer(2, 4, VertexAttribPointerType.UnsignedByte, true, stride, (void*)16);
        gl.BindVertexArray(0);

        io.Fonts.GetTexDataAsRGBA32(out nint pixels, out int width, out int height);
        _fontTexture = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, _fontTexture);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)width, (uint)height, 0, PixelFormat.Rgba,
            PixelType.UnsignedByte, (void*)pixels);
        io.Fonts.SetTexID((nint)_fontTexture);
        io.Fonts.ClearTexData();
    }

    public ImFontPtr? ItalicFont { get; }
    public ImFontPtr? BoldFont { get; }
    /// <summary>The bold face (or the regular one) at heading size.</summary>
    public ImFontPtr? RadialFont { get; }

    /// <summary>Buttons another pointer holds, pressed into ImGui as the left and right mouse buttons.</summary>
    public Func<(bool ClickHeld, bool RightClickHeld)>? HeldAsMouseButtons { get; set; }
    /// <summary>Where another pointer points, when it does: ImGui's mouse goes there.</summary>
    public Func<Vector2?>? PointerOverride { get; set; }

    public static float Scaled(float value) => value * s_scale;
    public static Vector2 Scaled(Vector2 value) => value * s_scale;

    public static void Tooltip(string text)
    {
        ImGui.BeginTooltip();
        ImGui.PushTextWrapPos(Scaled(TooltipWidth));
        ImGui.TextUnformatted(text);
        ImGui.PopTextWrapPos();
        ImGui.EndTooltip();
    }

    public void Update(float deltaSeconds)
    {
        var io = ImGui.GetIO();
        var size = _window.ClientSize;
        var framebuffer = _window.FramebufferSize;
        io.DisplaySize = new(size.X, size.Y);
        if (size.X > 0 && size.Y > 0) io.DisplayFramebufferScale = new((float)framebuffer.X / size.X, (float)framebuffer.Y / size.Y);
        io.DeltaTime = deltaSeconds > 0 ? deltaSeconds : 1f / 60;
        if (PointerOverride?.Invoke() is { } pointer) io.AddMousePosEvent(pointer.X, pointer.Y);
        if (HeldAsMouseButtons?.Invoke() is var (left, right) && (left, right) != _held)
        {
            if (left != _held.Item1) io.AddMouseButtonEvent(0, left);
            if (right != _held.Item2) io.AddMouseButtonEvent(1, right);
            _held = (left, right);
        }
        ImGui.NewFrame();
    }

    public void Render()
    {
        ImGui.Render();
        var data = ImGui.GetDrawData();
        var scale = data.FramebufferScale;
        int width = (int)(data.DisplaySize.X * scale.X), height = (int)(data.DisplaySize.Y * scale.Y);
        if (width <= 0 || height <= 0) return;
        var gl = _gl;
        gl.Enable(EnableCap.Blend);
        gl.BlendEquation(BlendEquationModeEXT.FuncAdd);
        gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        gl.Disable(EnableCap.CullFace);
        gl.Disable(EnableCap.DepthTest);
        gl.Enable(EnableCap.ScissorTest);
        gl.Viewport(0, 0, (uint)width, (uint)height);
        var origin = data.DisplayPos;
        var projection = Matrix4x4.CreateOrthographicOffCenter(origin.X, origin.X + data.DisplaySize.X,
            origin.Y + data.DisplaySize.Y, origin.Y, -1, 1);
        gl.UseProgram(_program);
        gl.UniformMatrix4(_projection, 1, false, (float*)&projection);
        gl.BindVertexArray(_vao);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        gl.ActiveTexture(TextureUnit.Texture0);
        for (var n = 0; n < data.CmdListsCount; n++)
        {
            var list = data.CmdListsRange[n];
            gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(list.VtxBuffer.Size * sizeof(ImDrawVert)), (void*)list.VtxBuffer.Data,
                BufferUsageARB.StreamDraw);
            gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(list.IdxBuffer.Size * sizeof(ushort)), (void*)list.IdxBuffer.Data,
                BufferUsageARB.StreamDraw);
            for (var c = 0; c < list.CmdBuffer.Size; c++)
            {
                var cmd = list.CmdBuffer[c];
                var min = (new Vector2(cmd.ClipRect.X, cmd.ClipRect.Y) - origin) * scale;
                var max = (new Vector2(cmd.ClipRect.Z, cmd.ClipRect.W) - origin) * scale;
                if (max.X <= min.X || max.Y <= min.Y) continue;
                gl.Scissor((int)min.X, (int)(height - max.Y), (uint)(max.X - min.X), (uint)(max.Y - min.Y));
                gl.BindTexture(TextureTarget.Texture2D, (uint)cmd.TextureId);
                gl.DrawElementsBaseVertex(PrimitiveType.Triangles, cmd.ElemCount, DrawElementsType.UnsignedShort,
                    (void*)(cmd.IdxOffset * sizeof(ushort)), (int)cmd.VtxOffset);
            }
        }
        gl.BindVertexArray(0);
        gl.Disable(EnableCap.ScissorTest);
        gl.Disable(EnableCap.Blend);
    }

    public void Dispose()
    {
        _gl.DeleteBuffer(_vbo);
        _gl.DeleteBuffer(_ebo);
        _gl.DeleteVertexArray(_vao);
        _gl.DeleteTexture(_fontTexture);
        _gl.DeleteProgram(_program);
        ImGui.DestroyContext();
    }

    private static ImFontPtr? Font(string? path, float size) =>
        path is null ? null : ImGui.GetIO().Fonts.AddFontFromFileTTF(path, size * s_scale);

    private static void KeyEvent(ImGuiIOPtr io, Key key, bool down)
    {
        var named = key switch
        {
            >= Key.A and <= Key.Z => ImGuiKey.A + (key - Key.A),
            Key.Space => ImGuiKey.Space,
            Key.LeftBracket => ImGuiKey.LeftBracket,
            Key.RightBracket => ImGuiKey.RightBracket,
            Key.Escape => ImGuiKey.Escape,
            Key.Enter => ImGuiKey.Enter,
            Key.Tab => ImGuiKey.Tab,
            Key.Backspace => ImGuiKey.Backspace,
            Key.Insert => ImGuiKey.Insert,
            Key.Delete => ImGuiKey.Delete,
            Key.Right => ImGuiKey.RightArrow,
            Key.Left => ImGuiKey.LeftArrow,
            Key.Down => ImGuiKey.DownArrow,
            Key.Up => ImGuiKey.UpArrow,
            Key.PageUp => ImGuiKey.PageUp,
            Key.PageDown => ImGuiKey.PageDown,
            Key.Home => ImGuiKey.Home,
            Key.End => ImGuiKey.End,
            Key.KeypadEnter => ImGuiKey.KeypadEnter,
            Key.ShiftLeft or Key.ShiftRight => ImGuiKey.ImGuiMod_Shift,
            Key.ControlLeft or Key.ControlRight => ImGuiKey.ImGuiMod_Ctrl,
            Key.AltLeft or Key.AltRight => ImGuiKey.ImGuiMod_Alt,
            Key.SuperLeft or Key.SuperRight => ImGuiKey.ImGuiMod_Super,
            _ => ImGuiKey.None,
        };
        if (named != ImGuiKey.None) io.AddKeyEvent(named, down);
    }
}

public static class ScaledNumbers
{
    extension(float value)
    {
        public float Scaled() => ScaledImGui.Scaled(value);
    }
}
