using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// Every kind of unit a placed object can be built from, read out of the install: the Hercs,
/// the flyers, the vehicles and the structures.
/// </summary>
internal sealed class UnitTypeCatalog
{
    /// <summary>The suffix the picker puts on a structure that can never be destroyed — the mark
    /// lives in the name because the picker has one slot per entry.</summary>
    public const string Invulnerable = ", can't be destroyed";

    /// <summary>
    /// Entries end up as Hercs, flyers, vehicles, then structures. Of keeps that order, and NameOf
    /// takes the first match.
    /// </summary>
    public UnitTypeCatalog(Brirator.Engine.Content.GameContent content)
    {
        List<(ToolboxKind Kind, int Type, string Name)> entries = [];

        UnitTypeNames strings = Engine.World.UnitTypeNames.LoadMechs(content);
        for (int type = 0; type < strings.Count; type++)
        {
            // Every Herc index gets an entry. One with no name shows as, for example, "Type 7"
            // rather than being skipped.
            entries.Add((ToolboxKind.Herc, type, strings[type] is { Length: > 0 } name ? $"{name.ToUpperInvariant()} ({type})" : $"Type {type}"));
        }

        // A flyer whose `.DAT` isn't in the install is left out rather than offered.
        var flyers = Engine.World.UnitTypeNames.LoadFlyers(content);
        List<string> flyersLeftOut = [];
        for (int type = 0; type < flyers.Count; type++)
        {
            string? name = flyers[type];
            // A flyer with no name is skipped without a note, so it is not listed in FlyersLeftOut
            // either.
            if (name is not { Length: > 0 })
            {
                continue;
            }

            byte[]? raw = content.Read("dat", name + ".DAT");
            if (raw is null)
            {
                flyersLeftOut.Add(name.ToUpperInvariant());
                continue;
            }

            // The data is parsed only for the display name; the entry keeps the table index.
            var flyer = new DorbeVia.Core.Io.Transform.Dbsim.FlyerSimDataTransformer().Parse(raw);
            entries.Add((ToolboxKind.Flyer, type, $"{Engine.Cockpit.MfdStatusSubject.FlyerTypeName(flyer, name)} ({type})"));
        }

        // Null when nothing was left out, so the picker has no note to show.
        FlyersLeftOut = flyersLeftOut.Count > 0
            ? $"Not offered: {string.Join(", ", flyersLeftOut)}. The install has no data for them to fly or be shot with."
            : null;

        // The vehicles DBSIM builds, named as the status display names them. A type the engine
        // builds nothing for is left out — the exclusion is the engine's
        // (`BaseObject.IsGroundVehicle`), not a name.
        var bases = Engine.World.BaseTypeTable.Load(content);
        StringFile? silhouettes = Engine.Content.SimStrings.Load(content, "STRINGS0.STR");
        List<string> vehiclesLeftOut = [];
        for (int type = 0; type < bases.Count; type++)
        {
            if (bases[type] is not { } baseType || !baseType.IsVehicle)
            {
                continue;
            }

            string? vehicleName = Engine.Cockpit.MfdStatusSubject.BaseName(baseType, silhouettes);
            // Without a name the index is already in the fallback, so it is not added a second
            // time.
            string name = string.IsNullOrWhiteSpace(vehicleName) ? $"Type {type}" : $"{vehicleName} ({type})";

            // The test takes the type index, not the shown name.
            if (Brirator.Engine.Sim.BaseObject.IsGroundVehicle(type))
            {
                entries.Add((ToolboxKind.Vehicle, type, name));
                continue;
            }

            vehiclesLeftOut.Add(name);
        }

        VehiclesLeftOut = vehiclesLeftOut.Count > 0
            ? $"Not offered: {string.Join(", ", vehiclesLeftOut)}. DBSIM builds nothing for these types."
            : null;

        // Every other base DBSIM builds, named after the string its silhouette keys, and marked
        // when it can't be destroyed.
        for (int type = 0; type < bases.Count; type++)
        {
            // A second pass over the same table, so every structure comes after every vehicle.
            // Null rows are skipped in both passes.
            if (bases[type] is not { } baseType || baseType.IsVehicle)
            {
                continue;
            }

            // Without STRINGS0.STR, silhouettes is null and every structure falls back to "Type
            // n".
            string? structureName = silhouettes?.Text(23,  baseType.SilhouetteIndex);
            string name = string.IsNullOrWhiteSpace(structureName) ? $"Type {type}" : $"{structureName} ({type})";
            // The suffix goes after the index, for example "Type 5, can't be destroyed".
            entries.Add((ToolboxKind.Structure, type, baseType.Invulnerable ? name + Invulnerable : name));
        }

        Entries = entries;
    }

    /// <summary>A catalog of the given entries.</summary>
    internal UnitTypeCatalog(IReadOnlyList<(ToolboxKind Kind, int Type, string Name)> entries)
    {
        // Both left-out notes stay null for a catalog built this way.
        Entries = entries;
    }

    /// <summary>Every unit type the install offers — the names the place object's inspector shows.</summary>
    public IReadOnlyList<(ToolboxKind Kind, int Type, string Name)> Entries { get; }

    /// <summary>The flyers the install's COMBATSIM table lists that it has no data for, or <c>null</c> —
    /// so the picker can say the absence is the install's, not the tool's.</summary>
    public string? FlyersLeftOut { get; }

    /// <summary>The vehicles DBSIM builds that the engine won't drive, or <c>null</c>.</summary>
    public string? VehiclesLeftOut { get; }

    /// <summary>Which of the types a place object may be built from are of one <paramref name="kind"/>.</summary>
    public IEnumerable<int> Of(ToolboxKind kind)
        => Entries.Where(entry => entry.Kind == kind).Select(entry => entry.Type);

    /// <summary>
    /// Which unit types a <paramref name="side"/>'s garrison can hold in this place object.
    /// Only the Hercs are side-bound — that side is offered the Cybrid types alone.
    /// </summary>
    public IEnumerable<int> Of(ToolboxKind kind, MissionSide side)
        => Of(kind).Where(type => OffersFor(kind, type, side));

    /// <summary>Whether <paramref name="side"/> may be given this unit type — see <see cref="Of(ToolboxKind, MissionSide)"/>.</summary>
    public static bool OffersFor(ToolboxKind kind, int typeIndex, MissionSide side)
        => kind != ToolboxKind.Herc || side != MissionSide.CivilWar || DorbeVia.Core.Data.File.Msn.HercGroups.IsCybrid(typeIndex);

    /// <summary>The name the picker shows for a unit type of one <paramref name="kind"/>.</summary>
    public string NameOf(ToolboxKind kind, int typeIndex)
        => Entries.FirstOrDefault(entry => entry.Kind == kind && entry.Type == typeIndex).Name ?? $"Type {typeIndex}";

    /// <summary>Which unit types a <paramref name="kind"/> of garrison may hold.</summary>
    public IEnumerable<int> ChoicesFor(MissionUnitKind kind, bool isVehicle)
        => Of(KindOf(kind, isVehicle));

    /// <summary>The table a place object is built from, by what it holds.</summary>
    public static ToolboxKind KindOf(MissionUnitKind kind, bool isVehicle)
        => kind switch
        {
            MissionUnitKind.Herc => ToolboxKind.Herc,
            MissionUnitKind.Flyer => ToolboxKind.Flyer,
            _ => isVehicle ? ToolboxKind.Vehicle : ToolboxKind.Structure
        };
}
