// Stands in for the engine's HeightGrid (real work): a zone's height points, one byte a cell, as loaded and as levelled
// under structures and base pads, and each cell's ground material. Grid row 0 is the south edge; point (x, y) stands
// at world (x, y) times the cell size.
namespace Brirator.Engine.Terrain;

public sealed class HeightGrid
{
    readonly byte[] _loaded;
    readonly byte[] _raw;
    readonly byte[] _unpainted;
    readonly byte[] _materials;
    readonly List<(int X, int Y, int Radius)> _footprints = [];

    public HeightGrid(int width, int height, int cellSizeShift, int heightScale, byte[] heights, byte[] materials)
    {
        Width = width;
        Height = height;
        CellSizeShift = cellSizeShift;
        HeightScale = heightScale;
        _loaded = heights;
        _raw = heights.ToArray();
        _unpainted = materials;
        _materials = materials.ToArray();
    }

    /// <summary>Height points east to west and south to north.</summary>
    public int Width { get; }
    public int Height { get; }
    public int CellSizeShift { get; }
    /// <summary>World units a height step stands for.</summary>
    public int HeightScale { get; }
    public float CellSize => 1 << CellSizeShift;
    public float WorldWidth => Width * CellSize;
    public float WorldHeight => Height * CellSize;

    public int CellIndex(int x, int y) => y * Width + x;

    /// <summary>The height as the zone gives it, with what sculpting wrote.</summary>
    public byte LoadedHeightAt(int x, int y) => _loaded[CellIndex(x, y)];

    /// <summary>The height the ground stands at, levelled where structures and pads stand.</summary>
    public byte RawHeightAt(int x, int y) => _raw[CellIndex(x, y)];

    public byte MaterialIndexAt(int x, int y) => _materials[CellIndex(x, y)];

    /// <summary>The ground's height at a world position, between the four points around it; the edge points hold
    /// beyond the grid.</summary>
    public int HeightAtWorld(int x, int y) => (int)MathF.Round(Interpolated(_raw, x, y) * HeightScale);

    /// <summary>Writes a strip of loaded heights, <paramref name="span"/> points wide, from its south-west point.</summary>
    public void WriteLoadedHeights(int left, int bottom, int span, byte[] putBack)
    {
        for (var i = 0; i < putBack.Length; i++)
        {
            var cell = CellIndex(left + i % span, bottom + i / span);
            _loaded[cell] = _raw[cell] = putBack[i];
        }
    }

    public void RestoreUnlevelledHeights()
    {
        _loaded.CopyTo(_raw, 0);
        _footprints.Clear();
    }

    public void RestoreUnpaintedMaterials() => _unpainted.CopyTo(_materials, 0);

    /// <summary>Marks the ground a structure stands on, a circle in world units, for <see cref="FlattenStructureFootprints"/>.</summary>
    public void MarkStructureFootprint(int x, int y, int shapeRadius) => _footprints.Add((x, y, shapeRadius));

    /// <summary>Paints a base pad's material over the ground tile under (x, y), a square of 2^blockShift cells, where
    /// its map of dimension × dimension marks it; the tile is levelled with the footprints.</summary>
    public void PaintFormationPad(int x, int y, int materialIndex, int blockShift, int dimension, IReadOnlyList<byte> map)
    {
        var side = 1 << blockShift;
        var left = (x >> CellSizeShift) >> blockShift << blockShift;
        var bottom = (y >> CellSizeShift) >> blockShift << blockShift;
        for (var j = 0; j < side; j++)
            for (var i = 0; i < side; i++)
            {
                int cx = left + i, cy = bottom + j;
                if (cx < 0 || cy < 0 || cx >= Width || cy >= Height) continue;
                if (map[(j * dimension >> blockShift) * dimension + (i * dimension >> blockShift)] != 0)
                    _materials[CellIndex(cx, cy)] = (byte)materialIndex;
            }
        var half = side << CellSizeShift >> 1;
        _footprints.Add(((left << CellSizeShift) + half, (bottom << CellSizeShift) + half, half * 1415 / 1000));
    }

    /// <summary>Levels the points under each marked footprint to the ground's height at its centre, in marking order.</summary>
    public void FlattenStructureFootprints()
    {
        foreach (var (x, y, radius) in _footprints)
        {
            var level = (byte)Math.Clamp(MathF.Round(Interpolated(_raw, x, y)), 0, 255);
            int cx = x >> CellSizeShift, cy = y >> CellSizeShift, reach = (radius >> CellSizeShift) + 1;
            // The corners of the cell under the centre are levelled even for a footprint smaller than a cell.
            for (var j = Math.Max(cy - reach, 0); j <= Math.Min(cy + reach + 1, Height - 1); j++)
                for (var i = Math.Max(cx - reach, 0); i <= Math.Min(cx + reach + 1, Width - 1); i++)
                {
                    long dx = (i << CellSizeShift) - x, dy = (j << CellSizeShift) - y;
                    if (dx * dx + dy * dy <= (long)radius * radius || (i - cx is 0 or 1 && j - cy is 0 or 1))
                        _raw[CellIndex(i, j)] = level;
                }
        }
        RebuildSurface();
    }

    /// <summary>Takes the heights as they stand as the ground's surface: the footprints marked so far are done with.</summary>
    public void RebuildSurface() => _footprints.Clear();

    float Interpolated(byte[] heights, int x, int y)
    {
        float fx = Math.Clamp(x / CellSize, 0, Width - 1), fy = Math.Clamp(y / CellSize, 0, Height - 1);
        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, Width - 1), y1 = Math.Min(y0 + 1, Height - 1);
        float tx = fx - x0, ty = fy - y0;
        float south = heights[CellIndex(x0, y0)] + (heights[CellIndex(x1, y0)] - heights[CellIndex(x0, y0)]) * tx;
        float north = heights[CellIndex(x0, y1)] + (heights[CellIndex(x1, y1)] - heights[CellIndex(x0, y1)]) * tx;
        return south + (north - south) * ty;
    }
}
