// Stands in for the engine's placement rules: real work, each group's setup and each member's place
// computed from the mission's points, headings, routes and the formation tables.
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>How the engine stands a mission's groups and their members when it loads the mission.</summary>
public static class MissionPlacementRules
{
    /// <summary>A heading record's degrees as a binary angle (65536 a turn); null for a negative one.</summary>
    public static int? HeadingFromDegrees(int degrees) => degrees < 0 ? null : (int)Math.Round(degrees % 360 * 65536.0 / 360) & 0xffff;

    /// <summary>A group's setup: its own point, else its route's start, else the map's corner; its own
    /// heading, else along its route's first leg, else 0. A base that paints the ground with a pad stands
    /// its formation on the centre of the pad's tile.</summary>
    public static MissionGroupSetup GroupSetup(MissionUnitKind kind, Vec3i? point, int? heading, IReadOnlyList<Vec3i> route,
        int formationId, bool paintsGround, BaseFormationTable bases)
    {
        var source = point is not null ? MissionGroupPointSource.OwnPosition
            : route.Count > 0 ? MissionGroupPointSource.RouteStart : MissionGroupPointSource.None;
        var authored = point ?? (route.Count > 0 ? route[0] : Vec3i.Zero);
        var facing = heading ?? (route.Count > 1 ? HeadingAlong(route[0], route[1]) : 0);
        var pad = PadLayout(kind, paintsGround, (short)formationId, bases);
        var stands = pad is null ? authored : new Vec3i(TileCentre(authored.X, pad.TileSize), TileCentre(authored.Y, pad.TileSize), authored.Z);
        return new MissionGroupSetup(authored, stands, source, facing, (short)formationId, paintsGround);
    }

    /// <summary>The pad a group lays: only a base group that paints the ground, with a formation that has one.</summary>
    public static BasePadLayout? PadLayout(MissionUnitKind kind, bool paintsGround, short formationId, BaseFormationTable bases) =>
        kind == MissionUnitKind.Base && paintsGround ? bases.LayoutFor(formationId) : null;

    /// <summary>Which group places each member, and as which member: the first group of the kind to list it.</summary>
    public static Dictionary<TKey, (int Group, int MemberIndex)> ClaimMembers<TKey>(MissionUnitKind kind,
        List<(MissionUnitKind Kind, IReadOnlyList<TKey?> Members)> setups) where TKey : struct
    {
        var claims = new Dictionary<TKey, (int Group, int MemberIndex)>();
        for (int g = 0; g < setups.Count; g++)
        {
            if (setups[g].Kind != kind) continue;
            for (int m = 0; m < setups[g].Members.Count; m++)
                if (setups[g].Members[m] is { } member) claims.TryAdd(member, (g, m));
        }
        return claims;
    }

    /// <summary>The member a group's pad is laid at: the one it claims with the lowest member index.</summary>
    public static TKey? PadLead<TKey>(Dictionary<TKey, (int Group, int MemberIndex)> baseClaims, int group) where TKey : struct =>
        baseClaims.Where(claim => claim.Value.Group == group).OrderBy(claim => claim.Value.MemberIndex)
            .Select(claim => (TKey?)claim.Key).FirstOrDefault();

    public static MissionMemberPlace PlaceHerc(MissionGroupSetup setup, MechFormationTable mechs, int memberIndex, Vec3i? own, int? heading) =>
        Place(setup, mechs.OffsetFor(setup.FormationId, memberIndex), own, heading, false);

    /// <summary>A squad member stands in the squad's formation whatever point its record holds.</summary>
    public static MissionMemberPlace PlaceSquadMember(MissionGroupSetup setup, MechFormationTable mechs, int memberIndex) =>
        Place(setup, mechs.OffsetFor(setup.FormationId, memberIndex), null, null, false);

    public static MissionMemberPlace PlaceFlyer(MissionGroupSetup setup, FlyerFormationTable flyers, int memberIndex, Vec3i? own, int? heading) =>
        Place(setup, flyers.OffsetFor(setup.FormationId, memberIndex), own, heading, true);

    public static MissionMemberPlace PlaceStructure(MissionGroupSetup setup, BaseFormationTable bases, int memberIndex, Vec3i? own = null, int? heading = null) =>
        Place(setup, bases.OffsetFor(setup.FormationId, memberIndex), own, heading, false);

    /// <summary>A member with a point of its own stands there; any other stands at its formation offset,
    /// turned with the group, from the group's point (on the point itself past its formation's places).</summary>
    private static MissionMemberPlace Place(MissionGroupSetup setup, FormationOffset? offset, Vec3i? own, int? heading, bool flyer)
    {
        var facing = heading ?? (setup.Heading + (offset?.HeadingNudge ?? 0)) & 0xffff;
        if (own is { } point)
            return new MissionMemberPlace(point, facing, point, null, null);
        var turned = Turned(offset ?? default, setup.Heading);
        var at = new Vec3i(setup.Point.X + turned.X, setup.Point.Y + turned.Y, setup.Point.Z);
        return new MissionMemberPlace(at, facing, setup.Point, flyer ? null : turned, flyer ? turned : null);
    }

    /// <summary>An offset in a formation facing +Y, turned to face a heading (binary angle, 0 along +Y).</summary>
    private static Vec3i Turned(FormationOffset offset, int heading)
    {
        var radians = BinaryAngle.ToRadians(heading);
        var (sin, cos) = MathF.SinCos(radians);
        return new Vec3i((int)MathF.Round(offset.X * cos - offset.Y * sin), (int)MathF.Round(offset.X * sin + offset.Y * cos), 0);
    }

    private static int HeadingAlong(Vec3i from, Vec3i to) =>
        from.X == to.X && from.Y == to.Y ? 0 : (int)Math.Round(Math.Atan2(-(to.X - from.X), to.Y - from.Y) * 32768 / Math.PI) & 0xffff;

    private static int TileCentre(int at, int tile) => tile <= 0 ? at : (int)Math.Floor(at / (double)tile) * tile + tile / 2;
}
