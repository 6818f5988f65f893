// Stands in for the engine renderer's shader building (plain stand-in): compiles and links one GLSL 330 program.
using Silk.NET.OpenGL;

namespace Brirator.Engine.Gl;

internal static class Shaders
{
    public static uint Build(GL gl, string vertex, string fragment)
    {
        var program = gl.CreateProgram();
        foreach (var (type, source) in new[] { (ShaderType.VertexShader, vertex), (ShaderType.FragmentShader, fragment) })
        {
            var shader = gl.CreateShader(type);
            gl.ShaderSource(shader, "#version 330 core\n" + source);
            gl.CompileShader(shader);
            if (gl.GetShaderInfoLog(shader) is { Length: > 0 } log) Console.Error.WriteLine(log);
            gl.AttachShader(program, shader);
            gl.DeleteShader(shader);
        }
        gl.LinkProgram(program);
        return program;
    }
}
