// Stands in for the engine's TerrainZoneLoader (real work): reads a zone's heightmap and builds its height grid.
using System.Numerics;
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Dyn;

namespace Brirator.Engine.Terrain;

public static class TerrainZoneLoader
{
    /// <summary>dba/ZONEn.DBA; throws <see cref="FileNotFoundException"/> without one and
    /// <see cref="InvalidDataException"/> when it does not read.</summary>
    public static DynamixBitmap ReadHeightmapImage(GameContent simulator, short zone) =>
        DynamixBitmap.Read(simulator.Read("dba", $"ZONE{zone}.DBA") ?? throw new FileNotFoundException($"The install has no heightmap for zone {zone}."));

    /// <summary>log2 of the heightmap's columns and rows.</summary>
    public static (int columnShift, int rowShift) GridShifts(DynamixBitmap heightmap) =>
        (BitOperations.Log2((uint)heightmap.Cols), BitOperations.Log2((uint)heightmap.Rows));

    /// <summary>The zone's grid, each point taking a material of its height's band from <paramref name="firstMaterial"/>
    /// on; above detail level 0 the random picks among a band's materials, at 0 its first serves.</summary>
    public static HeightGrid FromZone(ZoneFiles zone, TerrainMaterialTable materials, SimRandom random, int firstMaterial, int detailLevel)
    {
        var side = zone.Side;
        var stored = zone.Heights.Span;
        var heights = new byte[side * side];
        var painted = new byte[heights.Length];
        var bands = Enumerable.Range(firstMaterial, Math.Max(materials.Count - firstMaterial, 0))
            .GroupBy(index => materials[index].Lowest).OrderByDescending(band => band.Key).ToList();
        for (var y = 0; y < side; y++)
            for (var x = 0; x < side; x++)
            {
                // The heightmap stores the north row first; grid row 0 is the south one.
                var height = stored[(side - 1 - y) * side + x];
                heights[y * side + x] = height;
                var band = bands.FirstOrDefault(band => band.Key <= height)?.ToList();
                painted[y * side + x] = (byte)(band is null ? firstMaterial : band[detailLevel > 0 ? random.Next(band.Count) : 0]);
            }
        return new HeightGrid(side, side, zone.CellSizeShift, zone.HeightScale, heights, painted);
    }
}
