// Stands in for the window's OS side: the few calls of Debian's libglfw3 that EngineWindow makes.
using System.Runtime.InteropServices;

namespace Brirator.Engine.Platform;

internal static unsafe class Glfw
{
    private const string Lib = "libglfw.so.3";

    public const int Press = 1, Release = 0, Focused = 0x20001, Resizable = 0x20003, Visible = 0x20004, Maximized = 0x20008,
        ContextMajor = 0x22002, ContextMinor = 0x22003, ForwardCompat = 0x22006, Profile = 0x22008, CoreProfile = 0x32001,
        Cursor = 0x33001, CursorNormal = 0x34001, CursorHidden = 0x34002, CursorDisabled = 0x34003;

    [DllImport(Lib)] public static extern int glfwInit();
    [DllImport(Lib)] public static extern void glfwTerminate();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern nint glfwCreateWindow(int width, int height, string title, nint monitor, nint share);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(nint window);
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(nint window);
    [DllImport(Lib)] public static extern nint glfwGetProcAddress(string name);
    [DllImport(Lib)] public static extern void glfwSwapBuffers(nint window);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern double glfwGetTime();
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(nint window);
    [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(nint window, int value);
    [DllImport(Lib)] public static extern void glfwSetWindowTitle(nint window, string title);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwGetWindowPos(nint window, out int x, out int y);
    [DllImport(Lib)] public static extern void glfwSetWindowPos(nint window, int x, int y);
    [DllImport(Lib)] public static extern void glfwGetWindowContentScale(nint window, out float x, out float y);
    [DllImport(Lib)] public static extern int glfwGetWindowAttrib(nint window, int attrib);
    [DllImport(Lib)] public static extern void glfwShowWindow(nint window);
    [DllImport(Lib)] public static extern void glfwMaximizeWindow(nint window);
    [DllImport(Lib)] public static extern void glfwIconifyWindow(nint window);
    [DllImport(Lib)] public static extern void glfwRestoreWindow(nint window);
    [DllImport(Lib)] public static extern void glfwFocusWindow(nint window);
    [DllImport(Lib)] public static extern void glfwSetInputMode(nint window, int mode, int value);
    [DllImport(Lib)] public static extern nint glfwSetKeyCallback(nint window, delegate* unmanaged<nint, int, int, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetCharCallback(nint window, delegate* unmanaged<nint, uint, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetMouseButtonCallback(nint window, delegate* unmanaged<nint, int, int, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetCursorPosCallback(nint window, delegate* unmanaged<nint, double, double, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetScrollCallback(nint window, delegate* unmanaged<nint, double, double, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetWindowFocusCallback(nint window, delegate* unmanaged<nint, int, void> callback);
    [DllImport(Lib)] public static extern nint glfwSetWindowCloseCallback(nint window, delegate* unmanaged<nint, void> callback);
}
