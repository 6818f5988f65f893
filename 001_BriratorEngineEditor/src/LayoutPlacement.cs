/*
 * Builds a LayoutPlan from a MissionLayout using placement arithmetic only. Place first builds a
 * setup for every group from its point, heading, first order's route and formation. It then places
 * each roster row that a group claims: Hercs, then flyers, then bases, then the first Herc group's
 * squad additions. Point, OwnPoint, Heading and Route resolve the layout's references, and the
 * point lookups consult PlacementOverrides before the file's own values. Finally, members are
 * regrouped per group, a base pad is attached where the pad rules name a layout file, and route,
 * area and action features are placed from the finished groups.
 */
using Brirator.Engine.Editor;

using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor
{
    /// <summary>
    /// The pure arithmetic of mission placement: each group's setup first, then every roster row its
    /// group claims, placed by the shared placement rules. No scene graph, renderer or GL here.
    /// </summary>
    internal static class LayoutPlacement
    {
        /// <summary>The layout rows of the Herc, flyer and base rosters.</summary>
        private const int MechRow = 12, FlyerRow = 13, BaseRow = 14;

        /// <summary>
        /// A group's index i in layout order is the group number that claims point back to. Because
        /// of this, planned, setups and the later squads list must stay index-aligned.
        /// </summary>
        public static LayoutPlan Place(MissionLayout layout, PlacementTables tables, PlacementOverrides? overrides = null)
        {
            // Each location the placement chain reads goes through ONE resolver: the override when the
            // row is the one being moved, the file's own value otherwise.
            overrides ??= PlacementOverrides.None;
            var groups = layout.Entries<MissionGroup164>();
            var planned = new List<PlannedGroup>(groups.Count);
            var setups = new List<(MissionUnitKind Kind, IReadOnlyList<ObjectKey?> Members)>(groups.Count);
            for (int i = 0; i < groups.Count; i++)
            {
                var entry = groups[i];
                var g = entry.Fields;
                var kind = KindOf(g.MemberKind);
                // Keeps the group's point reference only if it resolves in the file with no
                // overrides applied; otherwise it stores -1.
                var position = Point(layout, g.PositionRef, PlacementOverrides.None) is not null ? g.PositionRef : (short)-1;
                // The group-point override counts only for the group whose Guid matches. Every
                // other group resolves through Point, where pending point overrides still apply.
                var point = overrides.GroupPoint is { } gp && gp.Item1 == entry.Guid ? gp.Item2 : Point(layout, g.PositionRef, overrides);
                // Only the first order reference feeds the route. A group with no orders passes
                // -1, which yields an empty route and an empty id list.
                var (route, order) = Route(layout, g.OrderRefs.Length > 0 ? g.OrderRefs[0] : (short)-1, overrides);
                var setup = MissionPlacementRules.GroupSetup(kind, point, Heading(layout, g.HeadingRef), route, g.FormationId, g.PaintsGround != 0, tables.Bases);
                var rowOf = RowOf(kind);
                // A member gets a key only when its kind maps to a roster row, the reference is
                // not -1, and that row holds an entry with that guid. Otherwise it stays null, so
                // array positions still match MemberRefs indices.
                var members = g.MemberRefs.Select<short, ObjectKey?>(member => rowOf is { } row && member != -1 && layout.Entry(row, member) is not null
                    ? new ObjectKey(row, member) : null).ToArray();
                setups.Add((kind, members));
                // With no deployment action, or one missing from the layout, the verb is -1 and
                // the flag is false.
                var deployment = g.DeploymentActionRef == -1 ? null : layout.Entry<MissionAction82>(g.DeploymentActionRef)?.Fields;
                // Members and Pad start empty and are filled in after every object is placed.
                planned.Add(new PlannedGroup(
                    entry.Guid, i, kind, g.Side == 1 ? MissionSide.Hostiles : MissionSide.Player,
                    g.DeploymentActionRef, deployment is not null, deployment?.Verb ?? -1,
                    setup, position, order,
                    g.OrderRefs.ToArray(), Array.Empty<ObjectKey>(), null));
            }
            // When the first group is a Herc squad, its first 20 loaded members are the squad additions,
            // each taken once.
            var squadAdditions = new List<(ObjectKey Key, int MemberIndex)>();
            // Example: first-group members [A, null, A, B] give the additions (A, 0) and (B, 3);
            // the repeated A is taken once, at its first index.
            if (planned.Count > 0 && planned[0].Kind == MissionUnitKind.Herc)
            {
                var firstSetup = setups[0].Members;
                for (int s = 0; s < 20 && s < firstSetup.Count; s++)
                    if (firstSetup[s] is { } member && !squadAdditions.Any(a => a.Key == member))
                        squadAdditions.Add((member, s));
            }
            // Squad additions are skipped in the Herc roster loop below, so each is placed only
            // once, as an addition.
            var squadMembers = squadAdditions.Select(a => a.Key).ToHashSet();
            // Each claim map gives a row key its Group index and MemberIndex. A roster row absent
            // from its kind's map is not placed at all.
            var hercClaims = MissionPlacementRules.ClaimMembers(MissionUnitKind.Herc, setups);
            var flyerClaims = MissionPlacementRules.ClaimMembers(MissionUnitKind.Flyer, setups);
            var baseClaims = MissionPlacementRules.ClaimMembers(MissionUnitKind.Base, setups);
            var placedObjects = new List<PlannedObject>();
            foreach (var row in layout.Entries<MechRosterEntry144>())
            {
                var key = new ObjectKey(MechRow, row.Guid);
                if (squadMembers.Contains(key) || !hercClaims.TryGetValue(key, out var claim)) continue;
                var herc = row.Fields;
                var group = planned[claim.Group];
                // The Herc's own point goes through OwnPoint, so an object-point override for this
                // key takes precedence.
                var member = MissionPlacementRules.PlaceHerc(group.Setup, tables.Mechs, claim.MemberIndex, OwnPoint(layout, key, herc.PositionRef, overrides), Heading(layout, herc.HeadingRef));
                placedObjects.Add(Herc(key, herc, tables, group, claim.MemberIndex, false, member));
            }
            foreach (var row in layout.Entries<FlyerRosterEntry102>())
            {
                var key = new ObjectKey(FlyerRow, row.Guid);
                if (!flyerClaims.TryGetValue(key, out var claim)) continue;
                var fl = row.Fields;
                var group = planned[claim.Group];
                var member = MissionPlacementRules.PlaceFlyer(group.Setup, tables.Flyers, claim.MemberIndex, OwnPoint(layout, key, fl.PositionRef, overrides), Heading(layout, fl.HeadingRef));
                // FlyerNames may be null, in which case the planned flyer carries no name.
                placedObjects.Add(new PlannedObject(key, MissionUnitKind.Flyer, fl.TypeIndex, tables.FlyerNames?[fl.TypeIndex],
                    Array.Empty<short>(), Array.Empty<short>(), 100, 0,
                    false, group.Guid, claim.MemberIndex, false, group.Side, member));
            }
            foreach (var row in layout.Entries<BaseRosterEntry62>())
            {
                var key = new ObjectKey(BaseRow, row.Guid);
                if (!baseClaims.TryGetValue(key, out var claim)) continue;
                var b = row.Fields;
                var group = planned[claim.Group];
                var member = MissionPlacementRules.PlaceStructure(group.Setup, tables.Bases, claim.MemberIndex, OwnPoint(layout, key, b.PositionRef, overrides), Heading(layout, b.HeadingRef));
                placedObjects.Add(new PlannedObject(key, MissionUnitKind.Base, b.TypeIndex, null,
                    Array.Empty<short>(), Array.Empty<short>(),
                    b.StartingCondition, 0, false, group.Guid, claim.MemberIndex, false, group.Side, member));
            }
            // Squad additions are placed by the rule's squad member table and appended after the
            // roster blocks.
            foreach (var (key, memberIndex) in squadAdditions)
            {
                // Additions are placed from the first group's setup and their index in that
                // group's member list, without their own point or heading.
                var member = MissionPlacementRules.PlaceSquadMember(planned[0].Setup, tables.Mechs, memberIndex);
                // The null-forgiving access holds because each addition's key came from a member
                // reference already checked to exist in the Herc row.
                placedObjects.Add(Herc(key, layout.Entry<MechRosterEntry144>(key.Guid)!.Fields, tables, planned[0], memberIndex, true, member));
            }
            // Each group's members in placement order; squad additions belong to the first group.
            var squads = planned.Select(_ => new List<ObjectKey>()).ToList();
            // Iterating placedObjects keeps placement order: Hercs, flyers, bases, then squad
            // additions, which always go to group 0.
            foreach (var placed in placedObjects)
            {
                // Any row other than the Herc and flyer rows is looked up among the base claims.
                var claims = placed.Key.Row switch { MechRow => hercClaims, FlyerRow => flyerClaims, _ => baseClaims };
                if (placed.Squad) squads[0].Add(placed.Key);
                else if (claims.TryGetValue(placed.Key, out var claim)) squads[claim.Group].Add(placed.Key);
            }
            // ToDictionary throws on a duplicate key, so this relies on each object being placed
            // once.
            var byKey = placedObjects.ToDictionary(placed => placed.Key);
            for (int g = 0; g < planned.Count; g++)
            {
                var group = planned[g];
                MissionBasePad? pad = null;
                // A pad exists only when PadLayout returns a file. Even then, the group's lead
                // base must have been placed, since the pad takes its position from it.
                var layoutFile = MissionPlacementRules.PadLayout(group.Kind, group.Setup.PaintsGround, group.Setup.FormationId, tables.Bases);
                if (layoutFile is not null)
                {
                    var lead = MissionPlacementRules.PadLead(baseClaims, g);
                    if (lead is { } k && byKey.TryGetValue(k, out var leader))
                        pad = new MissionBasePad(leader.Place.Position, layoutFile, g);
                }
                // The with-copy replaces Members and Pad and is written back, so LayoutFeatures
                // receives the finished groups.
                planned[g] = group with { Members = squads[g], Pad = pad };
            }
            // Features are placed last because they read the completed groups.
            var (routes, areas, actions) = LayoutFeatures.Place(layout, planned, overrides);
            return new LayoutPlan(layout, planned, placedObjects, routes, areas, actions);
        }

        /// <summary>Builds a Herc's planned object from its roster row.</summary>
        private static PlannedObject Herc(ObjectKey key, MechRosterEntry144 herc, PlacementTables tables,
            PlannedGroup group, int memberIndex, bool squad, MissionMemberPlace place) => new(
            key, MissionUnitKind.Herc, herc.TypeIndex, tables.MechNames?[herc.TypeIndex],
            [.. herc.WeaponRefs], [.. herc.WeaponSecondary],
            herc.StartingCondition, herc.AiCruiseSpeed, herc.AiRadarActive != 0,
            group.Guid, memberIndex, squad, group.Side, place);

        /// <summary>
        /// The object override wins only for the matching key; otherwise Point still checks pending
        /// point overrides.
        /// </summary>
        private static Vec3i? OwnPoint(MissionLayout layout, ObjectKey key, short point, PlacementOverrides overrides)
            => overrides.ObjectPoint is { } own && own.Item1 == key
                ? own.Item2 : Point(layout, point, overrides);

        internal static Vec3i? Point(MissionLayout layout, short guid, PlacementOverrides overrides)
        {
            // -1 marks an absent reference.
            if (guid == -1) return null;
            // A pending override answers before the file's own point.
            if (overrides.Points.TryGetValue(guid, out var pending)) return pending;
            // A guid with no point entry gives null rather than a default point.
            var p = layout.Entry<MapPoint22>(guid)?.Fields;
            return p is null ? null : new Vec3i(p.X, p.Y, p.Z);
        }

        private static int? Heading(MissionLayout layout, short guid)
        {
            // A -1 reference or a missing heading entry gives null; otherwise the stored degrees
            // go through HeadingFromDegrees.
            var h = guid != -1 ? layout.Entry<Heading10>(guid)?.Fields : null;
            return h is null ? null : MissionPlacementRules.HeadingFromDegrees(h.Degrees);
        }

        private static (IReadOnlyList<Vec3i> Route, IReadOnlyList<short> Ids) Route(MissionLayout layout, short order, PlacementOverrides overrides)
        {
            // A -1 order, a missing order, a -1 route reference or a missing waypoint group all
            // end in an empty route.
            var groups = order != -1 ? layout.Entry<MissionOrder22>(order)?.Fields : null;
            var route = groups is not null && groups.RouteRef != -1 ? layout.Entry<WaypointGroup>(groups.RouteRef)?.Fields : null;
            if (route is null) return (Array.Empty<Vec3i>(), Array.Empty<short>());
            var points = new List<Vec3i>();
            var ids = new List<short>();
            foreach (var waypoint in route.Waypoints)
            {
                // Waypoints that fail to resolve are skipped, so points and ids stay
                // index-aligned.
                if (Point(layout, waypoint, overrides) is not { } p) continue;
                points.Add(p);
                ids.Add(waypoint);
            }
            if (points.Count == 0) return (Array.Empty<Vec3i>(), Array.Empty<short>());
            // A closed route (ending at its start) names its first and last waypoints; an open one its first.
            return (points, points.Count > 1 && points[^1] == points[0] ? [ids[0], ids[^1]] : [ids[0]]);
        }

        /// <summary>
        /// An unknown discriminator becomes kind -1, which RowOf maps to null, so that group keys
        /// no members.
        /// </summary>
        private static MissionUnitKind KindOf(short discriminator) => discriminator switch
        {
            0 => MissionUnitKind.Herc,
            1 => MissionUnitKind.Flyer,
            2 => MissionUnitKind.Base,
            _ => (MissionUnitKind)(-1),
        };

        /// <summary>
        /// The row chosen here must match the row constants used for the roster loops, or claimed
        /// keys will never match placed rows.
        /// </summary>
        private static int? RowOf(MissionUnitKind kind) => kind switch
        {
            MissionUnitKind.Herc => MechRow,
            MissionUnitKind.Flyer => FlyerRow,
            MissionUnitKind.Base => BaseRow,
            _ => null,
        };
    }
}
