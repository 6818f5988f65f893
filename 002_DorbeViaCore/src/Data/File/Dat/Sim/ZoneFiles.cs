using System.Numerics;
using DorbeVia.Core.Data.File.Dyn;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Dat.Sim;

/// <summary>A zone's two files: its header (.DAT) and its square heightmap (.DBA), the top row first.</summary>
public sealed class ZoneFiles
{
    /// <summary>The sides, in height points, a zone's heightmap may have.</summary>
    public static IReadOnlyList<int> Sides { get; } = [64, 128, 256, 512];

    /// <summary>The most bytes either file may have.</summary>
    public static int MaxHeightmapSize => DynamixBitmap.HeaderSize + 512 * 512;

    readonly byte[] _heights;

    ZoneFiles(byte[] heights, int side, int cellSizeShift, int heightScale)
    {
        _heights = heights;
        Side = side;
        CellSizeShift = cellSizeShift;
        HeightScale = heightScale;
    }

    public int Side { get; }
    public int CellSizeShift { get; }
    public int HeightScale { get; }
    public ReadOnlyMemory<byte> Heights => _heights;

    /// <summary>A zone from its heights, copied; throws <see cref="ArgumentException"/> unless they are a square of one
    /// of the <see cref="Sides"/>.</summary>
    public static ZoneFiles Create(byte[] heights, int cellSizeShift, int heightScale)
    {
        var side = Sides.FirstOrDefault(side => side * side == heights.Length);
        if (side == 0)
            throw new ArgumentException($"A zone's heightmap is {string.Join(" or ", Sides.Select(s => $"{s}x{s}"))} points, not {heights.Length} points.", nameof(heights));
        return new ZoneFiles(heights.ToArray(), side, cellSizeShift, heightScale);
    }

    /// <summary>log2 of a side: 256 gives 8.</summary>
    public static int GridShift(int side) => BitOperations.Log2((uint)side);

    /// <summary>The highest height scale for a cell size, so the highest point stands at most about eight cells above
    /// the lowest.</summary>
    public static int MaxHeightScale(int cellSizeShift) => 1 << Math.Max(cellSizeShift - 5, 0);

    /// <summary>The zone from its two files, or null with the reason it is refused.</summary>
    public static ZoneFiles? Read(byte[] header, byte[] heightmap, out string? failure)
    {
        failure = null;
        if (new ZoneDatTransformer().Parse(header) is not { } dat)
        {
            failure = "The zone's header is too short.";
            return null;
        }
        try
        {
            var image = DynamixBitmap.Read(heightmap);
            if (image.Cols != image.Rows)
            {
                failure = $"The zone's heightmap is {image.Cols}x{image.Rows}, not square.";
                return null;
            }
            return Create(image.ImageData, dat.CellSizeShift, dat.HeightScale);
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException)
        {
            failure = error.Message;
            return null;
        }
    }

    public byte[] WriteHeader() =>
        new ZoneDatTransformer().Write(new ZoneDat { CellSizeShift = CellSizeShift, HeightScale = HeightScale });

    public byte[] WriteHeightmap() => new DynamixBitmap(Side, Side, _heights).Write();
}
