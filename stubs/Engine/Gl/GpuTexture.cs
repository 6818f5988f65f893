// Stands in for the engine's GPU texture (plain stand-in): RGBA pixels in one OpenGL texture.
using Silk.NET.OpenGL;

namespace Brirator.Engine.Gl;

public sealed class GpuTexture : IDisposable
{
    private readonly GL _gl;

    public GpuTexture(GL gl, byte[] rgba, int width, int height)
    {
        _gl = gl;
        Width = width;
        Height = height;
        Handle = gl.GenTexture();
        gl.BindTexture(TextureTarget.Texture2D, Handle);
        // The texture has no mipmaps, and GL's default min filter uses them, which would leave the
        // texture incomplete.
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
        gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
        gl.TexImage2D<byte>(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)width, (uint)height, 0, PixelFormat.Rgba,
            PixelType.UnsignedByte, rgba);
    }

    public uint Handle { get; }
    public int Width { get; }
    public int Height { get; }

    public void Dispose() => _gl.DeleteTexture(Handle);
}
