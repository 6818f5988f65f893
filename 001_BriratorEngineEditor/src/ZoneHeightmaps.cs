using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brirator.Engine.Content;
using Brirator.Engine.Gl;
using Brirator.Engine.Terrain;
using DorbeVia.Core.Data.File.Dyn;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Editor;

/// <summary>
/// Grayscale heightmap textures for any zone, cached per zone, and for heightmaps handed in
/// directly, cached per heightmap.
/// </summary>
sealed class ZoneHeightmaps : IDisposable
{
    readonly GL _gl;
    readonly GameContent _simulator;

    /// <summary>
    /// A failed load is cached as null too, so a bad file is not re-read on every call.
    /// </summary>
    readonly Dictionary<short, GpuTexture?> _textures = [];
    /// <summary>
    /// Keyed by array identity. Equal contents in two arrays get two textures, and changing an
    /// array in place keeps its old texture.
    /// </summary>
    readonly Dictionary<byte[], GpuTexture> _pictures = new(ReferenceEqualityComparer.Instance);

    public ZoneHeightmaps(GL gl, GameContent simulator)
    {
        _gl = gl;
        _simulator = simulator;
    }

    /// <summary>The zone's heights as a grayscale texture, or null when its file is missing.</summary>
    public GpuTexture? For(short zone)
    {
        if (!_textures.TryGetValue(zone, out var texture))
        {
            texture = Upload(zone);
            _textures[zone] = texture;
        }
        return texture;
    }

    /// <summary>
    /// A square heightmap drawn as a grayscale texture, brightest at its highest ground.
    /// Callers hand back any heightmap they no longer hold through Forget, since these are
    /// cached per heightmap rather than per zone.
    /// </summary>
    public GpuTexture Picture(byte[] heights, int side)
    {
        if (!_pictures.TryGetValue(heights, out var texture))
        {
            texture = Stretched(heights, side, side);
            _pictures[heights] = texture;
        }
        return texture;
    }

    /// <summary>Lets go of a heightmap's texture.</summary>
    public void Forget(byte[] heights)
    {
        // Unknown arrays are ignored. The texture is disposed only once it is out of the cache.
        if (_pictures.Remove(heights, out var texture)) texture.Dispose();
    }

    DynamixBitmap? Image(short zone)
    {
        DynamixBitmap image;
        // Only InvalidDataException turns into null; other failures propagate.
        try { image = TerrainZoneLoader.ReadHeightmapImage(_simulator, zone); }
        catch (InvalidDataException bad)
        {
            Console.Error.WriteLine($"Zone {zone}'s heightmap: {bad.Message}");
            return null;
        }
        // Stretched reads Cols × Rows bytes, so shorter data would throw there. Extra bytes are
        // ignored.
        if (image.ImageData.Length < image.Cols * image.Rows)
        {
            Console.Error.WriteLine($"Zone {zone}'s heightmap is {image.Cols}x{image.Rows} with {image.ImageData.Length} pixels.");
            return null;
        }
        return image;
    }

    public void Dispose()
    {
        // Zone entries may be null and are skipped; pictures never are.
        foreach (var texture in _textures.Values.Concat<GpuTexture?>(_pictures.Values)) texture?.Dispose();
        _textures.Clear();
        _pictures.Clear();
    }

    GpuTexture? Upload(short zone)
    {
        DynamixBitmap? image = Image(zone);
        if (image is null) return null;
        return Stretched(image.ImageData, image.Cols, image.Rows);
    }

    GpuTexture Stretched(byte[] heights, int width, int height)
    {
        // Throws if the array holds fewer than width × height bytes, and span[0] below needs at
        // least one pixel.
        Span<byte> span = heights.AsSpan(0, width * height);
        int low = span[0], high = span[0];
        foreach (byte b in span) { low = Math.Min(low, b); high = Math.Max(high, b); }
        // At least 1, so flat ground does not divide by zero; every pixel then comes out black.
        int range = Math.Max(1, high - low);

        var rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            // Example: low 40, high 200, range 160, so a height of 120 maps to 80 × 255 / 160 =
            // 127. The highest height maps to 255.
            byte v = (byte)((span[i] - low) * 255 / range);
            rgba[i * 4] = v; rgba[i * 4 + 1] = v; rgba[i * 4 + 2] = v; rgba[i * 4 + 3] = 255;
        }
        return new GpuTexture(_gl, rgba, width, height);
    }
}
