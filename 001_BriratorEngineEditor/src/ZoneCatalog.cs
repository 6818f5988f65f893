using System;
using System.Collections.Generic;
using System.Linq;
using Brirator.Engine.Content;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Every terrain zone a mission may load, with the archived missions that use each.
/// </summary>
sealed class ZoneCatalog
{
    /// <summary>The zone word of the lobby header.</summary>
    public const int ZoneWord = 1;

    /// <summary>The highest zone number handed out to a new mission.</summary>
    public const short MaxOwnZone = 9999;

    readonly GameContent _simulator;
    readonly ArchivedMissions _missions;
    /// <summary>
    /// Built on first use and kept. Later changes to the install or the archive are not seen.
    /// </summary>
    IReadOnlyList<ZoneChoice>? _zones;

    public ZoneCatalog(GameContent simulator, ArchivedMissions missions)
    {
        _simulator = simulator;
        _missions = missions;
    }

    public IReadOnlyList<ZoneChoice> Zones => _zones ??= Build();

    /// <summary>Its label, or a bare "Zone n" when the catalog has no entry for it.</summary>
    public string Describe(short zone) =>
        Zones.FirstOrDefault(choice => choice.Zone == zone)?.Label ?? $"Zone {zone}";

    /// <summary>What the mission's own landscape file describes.</summary>
    public static string DescribeOwn(short zone, ZoneFiles own)
    {
        // The cell count scaled by 2^CellSizeShift, e.g. Side 256 with shift 3 gives 2048 before
        // conversion.
        string side = ZoneChoice.Kilometres(own.Side << own.CellSizeShift);
        return $"Zone {zone}: the mission's own terrain ({side} by {side} km)";
    }

    /// <summary>A zone number no zone in this install uses, for a brand-new mission.</summary>
    public short FreeZone()
    {
        var used = Zones.Select(choice => choice.Zone).ToHashSet();
        // This searches downward, so the highest free number wins. Zone 0 is also a candidate.
        for (short zone = MaxOwnZone; zone >= 0; zone--)
            if (!used.Contains(zone)) return zone;

        throw new InvalidOperationException($"The install has a zone for every number up to {MaxOwnZone}.");
    }

    List<ZoneChoice> Build()
    {
        var usedBy = new Dictionary<short, List<string>>();
        foreach (var archived in _missions.All)
        {
            // Word 1 of the header is the zone word (see ZoneWord).
            short zone = MissionLayout.Build(archived.Mission, null).HeaderWords[1];
            // A mission with no zone set is listed under no zone.
            if (zone == MissionSettingsPatch.Unset(1)) continue;
            if (!usedBy.TryGetValue(zone, out var names)) usedBy[zone] = names = [];
            names.Add(archived.Name);
        }

        // Only zones the install lists appear. Missions naming other zones are dropped, and an
        // unused zone gets an empty list, never null.
        return
        [
            .. MissionZones.List(_simulator).Select(zone => zone with
            {
                UsedBy = usedBy.GetValueOrDefault(zone.Zone)
                    ?.Order(StringComparer.Ordinal).ToList()
                    ?? [],
            }),
        ];
    }
}
