using System.Globalization;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Dyn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Content;
using Brirator.Engine.Terrain;

namespace Brirator.Engine.Editor;

/// <summary>One terrain found in the game's own data folder: its number and its size in map units.</summary>
internal sealed record ZoneChoice(short Zone, int Width, int Height)
{
    /// <summary>The missions that use this terrain.</summary>
    public IReadOnlyList<string> UsedBy { get; init; } = Array.Empty<string>();

    /// <summary>The line shown in the chooser.</summary>
    public string Label =>
        $"Zone {Zone} ({Kilometres(Width)} by {Kilometres(Height)} km): " +
        (UsedBy.Count > 0 ? "used by " + string.Join(", ", UsedBy) : "used by no retail mission");

    /// <summary>A dimension in kilometres.</summary>
    public static string Kilometres(int worldUnits) =>
        (worldUnits / 166.66667f / 1000f).ToString("0.0", CultureInfo.InvariantCulture);
}

/// <summary>Finds the terrains the game itself carries.</summary>
internal static class MissionZones
{
    private const string ZonePrefix = "ZONE";
    private const string HeaderExtension = ".DAT";
    private const string HeightmapExtension = ".DBA";

    /// <summary>
    /// Every terrain whose data is all there, found by looking rather than by keeping a list: the dat and dba
    /// folders are asked what they hold and each name of the right shape is opened.
    /// </summary>
    public static IReadOnlyList<ZoneChoice> List(GameContent simulator)
    {
        List<ZoneChoice> zones = [];

        foreach (string file in simulator.ListFolder("dat"))
        {
            if (!file.StartsWith(ZonePrefix, StringComparison.OrdinalIgnoreCase) ||
                !file.EndsWith(HeaderExtension, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The number is the text between the prefix and the extension, so "ZONE12.DAT" gives
            // 12. The heightmap name is rebuilt from that number, so "ZONE012.DAT" is paired with
            // "ZONE12.DBA". A name whose middle does not parse, such as the empty one in
            // "ZONE.DAT", is skipped.
            if (!short.TryParse(file[ZonePrefix.Length..^HeaderExtension.Length], out short zone))
            {
                continue;
            }

            // A terrain whose heightmap is absent is not offered.
            if (!simulator.Contains("dba", $"{ZonePrefix}{zone}{HeightmapExtension}"))
            {
                continue;
            }

            // A header that does not parse skips this terrain and the listing carries on.
            ZoneDat? header = new ZoneDatTransformer().Parse(simulator.Read("dat", file));
            if (header is null)
            {
                continue;
            }

            DynamixBitmap? heightmap = Heightmap(simulator, zone);
            if (heightmap is null)
            {
                continue;
            }

            (int columnShift, int rowShift) = TerrainZoneLoader.GridShifts(heightmap);
            // Each side is two to the power of the grid shift plus the cell size shift. Shifts of
            // 8 and 7 give 1 << 15 = 32768 units, which the label shows as 0.2 km.
            zones.Add(new ZoneChoice(
                zone,
                1 << (columnShift + header.CellSizeShift),
                1 << (rowShift + header.CellSizeShift)));
        }

        // The list is sorted by number, so the chooser's order does not follow the folder
        // listing's.
        return zones.OrderBy(zone => zone.Zone).ToList();
    }

    /// <summary>A terrain's heightmap, or null where it cannot be read; the warning names the obstacle and the
    /// chooser carries on with the rest of them.</summary>
    private static DynamixBitmap? Heightmap(GameContent simulator, short zone)
    {
        // Only InvalidDataException is caught here; any other exception from the read ends the
        // whole listing.
        try
        {
            return Terrain.TerrainZoneLoader.ReadHeightmapImage(simulator, zone);
        }
        catch (InvalidDataException error)
        {
            Console.Error.WriteLine($"Zone {zone}'s heightmap: {error.Message}");
            return null;
        }
    }
}
