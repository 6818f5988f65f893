using System.Linq;
using DorbeVia.Core.Data.File.Dat.Sim;
using Brirator.Engine.Platform;
using System;
using System.IO;

namespace Brirator.Engine.Editor;

/// <summary>
/// The two formats a terrain image file may be: the sizes one takes, the decode of each, and what the
/// dialogs accept.
/// </summary>
internal static class TerrainImages
{
    public static readonly NativePathPicker.FileFilter Filter = new(
        "Terrain images (PNG, raw 8-bit)", ["png", "raw", "r8"]);

    public const string PngExtension = ".png";

    private static readonly string SidesText = string.Join(" or ", ZoneFiles.Sides.Select(static side => $"{side}x{side}"));

    /// <summary>Files larger than this are refused before they are read.</summary>
    private const long MaxFileBytes = 4L * 1024 * 1024;

    /// <summary>
    /// The heights a file is, or <c>null</c> with why — one byte a cell either way. A raw file is the
    /// heights as they are; a PNG whose colours are not all gray is refused.
    /// </summary>
    public static byte[]? Read(string path, out string? failure)
    {
        byte[] bytes;

        try
        {
            // The size is checked before the bytes are read, so an oversized file is never loaded.
            // A missing file throws here and is reported through the catch.
            if (new FileInfo(path).Length > MaxFileBytes)
            {
                failure = $"The file is over {MaxFileBytes / (1024 * 1024)} MB; a terrain image is {SidesText} pixels.";
                return null;
            }

            bytes = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            // The exception's message becomes the problem shown in the form.
            failure = exception.Message;
            return null;
        }

        // Only the extension decides the format. Any other extension, or none, is read as a PNG.
        return Path.GetExtension(path).ToLowerInvariant() is ".raw" or ".r8"
            ? Raw(bytes, out failure)
            : Png(bytes, out failure);
    }

    /// <summary>A grayscale PNG of the heights, one byte a pixel.</summary>
    public static byte[] WritePng(int width, int height, ReadOnlySpan<byte> heights) =>
        PngEncoder.EncodeGray(width, height, heights[..(width * height)].ToArray());

    private static byte[]? Raw(byte[] bytes, out string? failure)
    {
        // A raw file has no header, so its length must be exactly the square of an allowed side.
        if (!ZoneFiles.Sides.Any(side => side * side == bytes.Length))
        {
            failure = $"The raw file is {bytes.Length} bytes; a raw terrain image is one byte a cell, "
                      + string.Join(" or ", ZoneFiles.Sides.Select(static side => $"{side * side} bytes for {side}x{side}"))
                      + ".";
            return null;
        }

        failure = null;
        return bytes;
    }

    private static byte[]? Png(byte[] bytes, out string? failure)
    {
        var image = PngDecoder.Decode(bytes, ZoneFiles.Sides.Max(), out failure);
        if (image is null)
            return null;

        var side = image.Width;
        // The image must be square, and its side one of the allowed sides.
        if (side != image.Height || !ZoneFiles.Sides.Contains(side))
        {
            failure = $"The image is {image.Width}x{image.Height} pixels; a terrain image is {SidesText}.";
            return null;
        }

        var heights = new byte[side * side];
        var rgba = image.Rgba;
        for (var i = 0; i < heights.Length; i++)
        {
            // Four bytes a pixel in RGBA order. A pixel is gray when green and blue equal red;
            // alpha is ignored, and red becomes the height.
            var red = rgba[i * 4];
            if (rgba[i * 4 + 1] != red || rgba[i * 4 + 2] != red)
            {
                // The index is turned into (x, y). For example, i = 1030 at side 512 is (6, 2).
                failure = $"The image has color: pixel ({i % side}, {i / side}) is not gray. A terrain image is "
                          + "grayscale, each gray a height.";
                return null;
            }

            heights[i] = red;
        }

        failure = null;
        return heights;
    }
}
