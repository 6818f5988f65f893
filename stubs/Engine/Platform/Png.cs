// Stands in for the engine's PNG codec (real work): hands on to StbImageSharp and StbImageWriteSharp.
using StbImageSharp;
using StbImageWriteSharp;

namespace Brirator.Engine.Platform;

public sealed record PngImage(int Width, int Height, byte[] Rgba);

public static class PngDecoder
{
    /// <summary>The image as RGBA bytes, or null with why: not an image, or a side longer than <paramref name="maxSide"/>.</summary>
    public static PngImage? Decode(byte[] bytes, int maxSide, out string? failure)
    {
        using var stream = new MemoryStream(bytes);
        var info = ImageInfo.FromStream(stream);
        if (info is not { } header)
        {
            failure = "The file is not a PNG image.";
            return null;
        }
        if (header.Width > maxSide || header.Height > maxSide)
        {
            failure = $"The image is {header.Width}x{header.Height} pixels; no side may be over {maxSide}.";
            return null;
        }
        try
        {
            var image = ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            failure = null;
            return new PngImage(image.Width, image.Height, image.Data);
        }
        catch (Exception e)
        {
            failure = $"The PNG image does not decode: {e.Message}";
            return null;
        }
    }
}

public static class PngEncoder
{
    public static byte[] EncodeGray(int width, int height, byte[] gray)
    {
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(gray, width, height, StbImageWriteSharp.ColorComponents.Grey, stream);
        return stream.ToArray();
    }
}
