using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// Move tools, and the placement of what they make.
///
/// <para>Objects, groups and map features are moved by writing their points into the mission
/// document's records. Every write is journalled so it can be undone, and a move that cannot be
/// made is cancelled and the scene renders back what the records say.</para>
/// </summary>
internal sealed class PointMover
{
    /// <summary>Movement points.</summary>
    private const int PointRow = 6;
    /// <summary>Structures, the points behind <see cref="CarriedMembers"/>.</summary>
    private const int BaseRow = 14;
    /// <summary>Groups.</summary>
    private const int GroupRow = 16;
    private readonly MissionDocument _source;
    private readonly SimWorld _world;
    private readonly MissionIndex _index;
    private readonly SceneSync _sync;
    private readonly FeatureMoves _features;
    private readonly TerrainLeveller _leveller;
    private readonly EditHistory _history;

    private HeightGrid _terrain => _world.Terrain;

    public PointMover(
        MissionDocument source,
        MissionScene scene,
        MissionIndex index,
        SceneSync sync,
        TerrainLeveller leveller,
        EditHistory history)
    {
        _source = source;
        _world = scene.World;
        _index = index;
        _sync = sync;
        _features = new FeatureMoves(source, index);
        _leveller = leveller;
        _history = history;
        LoadedBox = index.Box;
    }

    /// <summary>The mission box the index held when the mover was made.</summary>
    public Brirator.Engine.World.MissionBox LoadedBox { get; }

    /// <summary>The move at hand, or null where there is none.</summary>
    public MoveTarget? TargetOf(EditorSelection selection)
    {
        // An object is a target only while it can be moved, is indexed and stands in the scene.
        switch (selection)
        {
            // An object moves only while it can be moved and still stands in the scene.
            case ObjectSelection { Row: var row, Guid: var guid }
                when WhyFixed(new ObjectKey(row, guid)) is null
                     && _index.ObjectOf(new ObjectKey(row, guid)) is { } standing
                     && _index.InScene(standing):
                return new ObjectTarget(new ObjectKey(row, guid));
            case RouteSelection route:
                return _features.TargetOf(route);
            // A group is a target only when it can be moved and is not off the scene.
            case GroupSelection { Guid: var groupGuid }
                when WhyFixedGroup(groupGuid) is null
                     && _index.Group(groupGuid) is { OffScene: false }:
                return new GroupTarget(groupGuid, Detach: false, Carry: false);
            default:
                return null;
        }
    }

    /// <summary>
    /// The moves one track action does: every move an area carries; the one move a ground object,
    /// icon or group makes; none where the selection has no move at all.
    /// </summary>
    public IReadOnlyList<MoveTarget> TargetsOf(EditorSelection selection) =>
        selection is AreaSelection area ? _features.TargetsOf(area.Guid) : TargetOf(selection) is { } one ? [one] : [];

    /// <summary>Why the area's track cannot move at all, when something fixes it.</summary>
    public string? WhyFixedArea(short area) => _features.WhyFixedArea(area);

    /// <summary>Every reference to the corner's shared point that will not be moving with it.</summary>
    public IReadOnlyList<PointRef> SharersOf(AreaCornerTarget target) => _features.SharersOf(target);

    /// <summary>Every reference to a segment point's shared row that will not be moving with it.</summary>
    public IReadOnlyList<PointRef> SharersOf(WaypointTarget target) => _features.SharersOf(target);

    /// <summary>
    /// Resizes an area: a commit of its radius handle, the radius east of the area's centre.
    /// </summary>
    public void CommitRadius(short area, int radius)
    {
        // An area with no centre is left alone. The handle sits due east of the centre: a centre
        // at (4000, 2500) with radius 600 commits (4600, 2500, 0).
        if (_index.Area(area)?.Area is not { A: var center })
            return;
        var target = new AreaRadiusTarget(area);
        Commit(target, PositionOf(target), center.X + radius, center.Y, 0);
    }

    /// <summary>Why the object cannot be moved, or null where it can.</summary>
    public string? WhyFixed(SceneObject sceneObject) =>
        _index.KeyOf(sceneObject) is { } key ? WhyFixed(key) : "Not found.";

    /// <summary>
    /// Why the object's position cannot be moved, or null where it can: it is gone, or it is the
    /// player's squad, which spreads from group 0's point.
    /// </summary>
    public string? WhyFixed(ObjectKey key)
    {
        var planned = _index.Plan.Object(key);

        // The plan, the index and the layout must all still hold the object; a miss in any one
        // counts as gone.
        if (planned is null || _index.ObjectOf(key) is null || _source.Layout.Entry(key.Row, key.Guid) is null)
            return EditorToolbox.ObjectGone(key.Row);
        return planned is { Squad: true }
            ? "The player's squad spreads from group 0's point: move group 0 to move it."
            : null;
    }

    /// <summary>Why the group cannot be moved, or null where it can.</summary>
    public string? WhyFixedGroup(short guid)
    {
        if (_index.Group(guid) is not { } group)
            return "Not found.";

        // A base that paints the ground but has no pad has nothing standing on its position.
        return group.Setup.PaintsGround && group.Kind == MissionUnitKind.Base && group.Pad is null
            ? "It lays a base pad but has no structure placed, so nothing stands on its position."
            : null;
    }

    /// <summary>
    /// Every reference to the group's own point, or to its route's first points where it has none,
    /// but the group's own record.
    /// </summary>
    public IReadOnlyList<PointRef> SharersOf(GroupTarget target)
    {
        if (_index.Group(target.Guid) is not { } group)
            return [];

        // OwnPoint -1 means the group has no point of its own. Start points are made distinct so a
        // point listed twice does not list its references twice.
        IEnumerable<short> own = group.OwnPoint == -1
            ? group.StartPoints.Distinct()
            : [group.OwnPoint];
        return own
            .SelectMany(_source.PointRefs)
            .Where(reference =>
            {
                // The group's own record is not a sharer.
                if (reference.Record.Row == GroupRow)
                    return _source.RecordAt(reference.Record)?.GUID != target.Guid;
                return true;
            })
            .ToList();
    }

    /// <summary>A base group's carried members: structures standing on points other than the group's.</summary>
    public IReadOnlyList<ObjectKey> CarriedMembers(short guid)
    {
        if (_index.Group(guid) is not { } group || group.Kind != MissionUnitKind.Base)
            return [];

        // Members standing on the group's own points move with those points, not as cargo.
        IReadOnlyList<short> standsOn = group.OwnPoint == -1
            ? group.StartPoints
            : [group.OwnPoint];
        // Members whose record names no point in the layout are not carried.
        return group.Members.Where(member =>
        {
            var position = MemberPoint(member);
            return position is not null && !standsOn.Contains(position.Value);
        }).ToList();
    }

    /// <summary>
    /// Every reference to the carried members' points but the members' own records and the group's.
    /// </summary>
    public IReadOnlyList<PointRef> CarriedSharersOf(short guid)
    {
        var carried = CarriedMembers(guid);
        var members = carried.Select(member => member.Guid).ToHashSet();
        return carried
            .Select(MemberPoint).OfType<short>().Distinct()
            .SelectMany(_source.PointRefs)
            .Where(reference =>
            {
                // A reference whose record can no longer be read is not a sharer.
                if (_source.RecordAt(reference.Record) is not { GUID: var record })
                    return false;
                // Other structures and other groups on a carried point are sharers, but the
                // carried members and this group are not.
                return reference.Record.Row switch
                {
                    BaseRow => !members.Contains(record),
                    GroupRow => record != guid,
                    _ => true,
                };
            })
            .ToList();
    }

    /// <summary>
    /// Whether the target carries the point's height itself: only an object that can leave the
    /// ground has one, and of the groups, only a flyer group.
    /// </summary>
    public static bool HasOwnHeight(SceneObject sceneObject) => sceneObject.Object is FlyerObject;

    public bool HasOwnHeight(MoveTarget target) => target switch
    {
        ObjectTarget { Key: var key } => _index.ObjectOf(key) is { } standing && HasOwnHeight(standing),
        GroupTarget { Guid: var guid } => _index.Group(guid) is { Kind: MissionUnitKind.Flyer },
        _ => false,
    };

    /// <summary>
    /// The target's position: an object's where it stands, a group's as authored, a flyer group's
    /// at the height it flies.
    /// </summary>
    public Vec3i PositionOf(MoveTarget target) => target switch
    {
        ObjectTarget { Key: var key } when _index.ObjectOf(key) is { } standing => standing.Object.Position,
        GroupTarget { Guid: var guid } when _index.Group(guid) is { Setup: { } setup } group =>
            group.Kind == MissionUnitKind.Flyer
                ? new Vec3i(setup.AuthoredPoint.X, setup.AuthoredPoint.Y, FlyerHeight(guid, setup.AuthoredPoint))
                : setup.AuthoredPoint,
        _ when FeatureMoves.Moves(target) => _features.PositionOf(target),
        _ => throw new ArgumentOutOfRangeException(nameof(target)),
    };

    /// <summary>Where the handle is drawn; derived, never written.</summary>
    public Vector3 HandleOrigin(MoveTarget target)
    {
        var position = PositionOf(target);

        // Objects and flying groups draw at their position; features and ground groups draw a
        // fixed height over the terrain.
        if (!FeatureMoves.Moves(target) && (target is not GroupTarget || HasOwnHeight(target)))
            return WorldScale.ToRender(position);

        // Features and ground groups draw 300 units above the terrain: ground at 1200 puts the
        // handle at z 1500.
        var ground = _terrain.HeightAtWorld(position.X, position.Y);
        return WorldScale.ToRender(new Vec3i(position.X, position.Y, ground + 300));
    }

    /// <summary>
    /// The recorded position a ground hit at (x, y) gives: an object stands where the terrain puts
    /// it, a group keeps its height unless it has one of its own, a feature lies at zero.
    /// </summary>
    public Vec3i Standing(MoveTarget target, int x, int y, int z)
    {
        return target switch
        {
            ObjectTarget { Key: var key } when _index.ObjectOf(key) is { } standing
                => GroundStanding.Standing(_terrain, standing, x, y, z),
            GroupTarget group
                => new Vec3i(x, y, HasOwnHeight(group) ? z : PositionOf(group).Z),
            _ when FeatureMoves.Moves(target) => new Vec3i(x, y, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
    }

    /// <summary>Whether the group stands on a point: its own, or its route's first.</summary>
    public bool StandsOnPoint(short guid)
    {
        return _index.Group(guid) is { } group
            && (group.OwnPoint != -1 || group.StartPoints.Count > 0);
    }

    /// <summary>Whether the group has no point of its own and stands on its route's first points.</summary>
    public bool OnRouteStart(short guid) =>
        _index.Group(guid) is var group && group?.OwnPoint == -1 && group.StartPoints is { Count: > 0 };

    /// <summary>Set by a refused move; the caller surfaces what the map specifies.</summary>
    public string? Failure { get; private set; }

    /// <summary>Whether the object carries a point of its own: its roster field names one.</summary>
    public bool StandsOnOwnPoint(ObjectKey key)
    {
        // The object must be movable, and its roster field must name a point present in the
        // layout.
        return WhyFixed(key) is null
            && _source.Layout.Entry(key.Row, key.Guid)?.Fields is { } fields
            && Point(MsnField.RosterPosition(key.Row).Get(fields)) is not null;
    }

    /// <summary>Whether the group has a point of its own and a route to return to.</summary>
    public bool CanReturnToRoute(short guid) =>
        _index.Group(guid) is { OwnPoint: not -1 } group && group.StartPoints is { Count: > 0 };

    /// <summary>Sets the object's own point aside.</summary>
    public void Reattach(ObjectKey key) => DropOwnPoint(MsnField.RosterPosition(key.Row), key.Guid);

    public void ReturnToRoute(short guid) => DropOwnPoint(MsnField.GroupPosition, guid);

    /// <summary>
    /// Unsets the field, and removes its point where nothing else refers to it and no random
    /// table keys it.
    /// </summary>
    private void DropOwnPoint(MsnField field, short guid)
    {
        // Cleared first so a reason from an earlier refusal does not outlive this call.
        Failure = null;
        if (_source.Layout.Entry(field.Row, guid)?.Fields is not { } fields)
            return;

        var point = field.Get(fields);
        try
        {
            // The change runs inside the scene sync, and its journal becomes the undo step; a
            // refusal leaves the reason in Failure and records nothing.
            var journal = _sync.Run(() => _source.Change(
                        () =>
                        {
                            _source.UnsetBaseField(field, guid);
                            // The field is unset first so its own reference no longer counts. The
                            // point is removed only when no reference is left and every point
                            // entry with that GUID has no random table key.
                            if (Point(point) is not null && _source.CountPointRefs(point) == 0 &&
                                (_source.Mission.Points ?? Array.Empty<MapPoint22>()).Where(point_ => point_.GUID == point)
                                       .All(point_ => point_.RandomTableKey == -1))
                                _source.Remove(PointRow, point);
                        }
                    ));
            _history.Record(new RecordsEdit(_sync, journal));
        }
        catch (InvalidOperationException exception)
        {
            Failure = exception.Message;
        }
    }

    public void Preview(MoveTarget target, Vec3i position)
    {
        var overrides = target switch
        {
            GroupTarget group => GroupOverrides(group, position),
            ObjectTarget { Key: var key } => new PlacementOverrides { ObjectPoint = (key, position) },
            _ => _features.Overrides(target, position),
        };
        _sync.Preview(overrides);
        // Each change to the preview overrides is followed by a relevel, as Cancel does.
        _leveller.Relevel();
    }

    /// <summary>Renders back what the records say.</summary>
    public void Cancel(MoveTarget target, Vec3i before)
    {
        // Clearing every override returns the scene to what the records hold.
        _sync.Preview(null);
        _leveller.Relevel();
    }

    /// <summary>
    /// Writes the drop into the records and journals it; a fixed target, an unchanged radius or a
    /// refused write cancels instead.
    /// </summary>
    public void Commit(MoveTarget target, Vec3i before, int x, int y, int z)
    {
        // Cleared first so a reason from an earlier refusal does not outlive this call.
        Failure = null;
        // Fixedness is checked again at drop time, because the records can change between picking
        // a target and committing it.
        var fixedBecause = target switch
        {
            ObjectTarget { Key: var key } => WhyFixed(key),
            GroupTarget { Guid: var guid } => WhyFixedGroup(guid),
            _ => _features.WhyFixed(target),
        };
        if (fixedBecause is not null)
        {
            Cancel(target, before);
            return;
        }

        var position = Standing(target, x, y, z);
        // An unchanged radius writes nothing, so no empty step reaches the history.
        if (target is AreaRadiusTarget radius && _features.Unchanged(radius, position))
        {
            Cancel(target, before);
            return;
        }

        MsnEdit journal;
        try
        {
            journal = _sync.Run(() => _source.Change(
                        () => Write(target, position)));
        }
        catch (InvalidOperationException exception)
        {
            // A refused commit is reported on the error stream, leaves its reason in Failure and
            // is cancelled.
            Failure = exception.Message;
            Console.Error.WriteLine($"Cannot move {Describe(target)}: {exception.Message}");
            Cancel(target, before);
            return;
        }

        // History gets a step only after the write went through without a refusal.
        _history.Record(new RecordsEdit(_sync, journal));
    }

    /// <summary>Writes the move into the document's records.</summary>
    private void Write(MoveTarget target, Vec3i position)
    {
        switch (target)
        {
            case GroupTarget group: WriteGroup(group, position); return;

            case ObjectTarget objectTarget:
                GiveObjectPoint(objectTarget, position);
                return;
        }

        _features.Write(target, position);
    }

    /// <summary>
    /// Places a standing object's own point at the position, a fresh one where it has none, and
    /// points its roster field at the point placed.
    /// </summary>
    private void GiveObjectPoint(ObjectTarget target, Vec3i position)
    {
        var (row, guid) = target.Key;
        if (_source.Layout.Entry(row, guid) is not { } entry)
            throw new InvalidOperationException(EditorToolbox.ObjectGone(row));

        // Each roster kind gives its point field and a principal supplier index. Any other row
        // throws, which cancels the commit.
        var (field, principal) = entry.Fields switch
        {
            MechRosterEntry144 mech => (mech.PositionRef, 35),
            FlyerRosterEntry102 flyer => (flyer.PositionRef, 24),
            BaseRosterEntry62 structure => (structure.PositionRef, 5),
            _ => throw new InvalidOperationException($"Row {row} is not a roster."),
        };

        // A reference to a point no longer in the layout counts as none.
        var reference = field != -1 && _source.Layout.Entry<MapPoint22>(field) is not null ? field : (short)-1;
        // PlacePoint is passed 1 only where the roster entry's supplier at the principal index was
        // not copied from another; groups always pass 1.
        var remainder = entry.Supplier(principal).CopiedFrom is null ? 1 : 0;
        _source.PlacePoint(reference, remainder, position.X, position.Y, position.Z,
            out var pointGuid);
        // PlacePoint may reuse the reference or hand back a fresh point; the roster field is
        // rewritten only when the GUID changed.
        if (pointGuid != reference)
            _source.SetField(MsnField.RosterPosition(row), guid, pointGuid);
    }

    private enum GroupMove
    {
        /// <summary>The group's own point is the object's: it alone carries the move.</summary>
        OwnPoint,
        /// <summary>The route's first points are the group's own: the whole route shifts.</summary>
        RouteStart,
        /// <summary>No point of the group's own: a fresh one records where the group sits now.</summary>
        NewPoint,
    }

    /// <summary>
    /// What a group move writes, worked out from the group's places and whether the target flies;
    /// the scene's ordering and the document's writes both follow from it, so one argument runs
    /// both the same way.
    /// </summary>
    private (GroupMove Move, short OwnPoint, IReadOnlyList<short> StartPoints, int GroupHeight)
        PlanGroup(GroupTarget target, Vec3i position)
    {
        if (_index.Group(target.Guid) is not { } group)
            throw new InvalidOperationException("Not found.");

        var own = group.OwnPoint;
        var start = group.StartPoints;

        // A flyer dropped off the height it flies at records the new height; otherwise the point
        // keeps its own.
        var placed = Point(own) ?? (start.Count > 0 ? Point(start[0]) : null) ?? Vec3i.Zero;
        // Only a flyer group takes the dropped height, and only when the drop leaves the height it
        // flies at. For example, a placed point at z 0 over an asleep group flies at 5000: a drop
        // at z 5000 keeps the point's 0, while a drop at z 6200 records 6200.
        var flying = HasOwnHeight(target) && position.Z != FlyerHeight(target.Guid, placed);
        var groupHeight = flying ? position.Z : placed.Z;

        // Detach always places a point through PlacePoint, even for a group that has one of its
        // own; otherwise an own point wins over the route start.
        return (target.Detach
            ? GroupMove.NewPoint
            : own != -1 ? GroupMove.OwnPoint
            : start.Count > 0 ? GroupMove.RouteStart
            : GroupMove.NewPoint, own, start, groupHeight);
    }

    private PlacementOverrides GroupOverrides(GroupTarget target, Vec3i position)
    {
        var (move, own, start, groupHeight) = PlanGroup(target, position);
        // The preview draws the group at the planned height, not the raw hit height.
        var at = new Vec3i(position.X, position.Y, groupHeight);
        var carried = Carried(target, move, own, start, position);
        switch (move)
        {
            case GroupMove.OwnPoint:
                carried[own] = at;
                break;
            case GroupMove.RouteStart:
                foreach (var point in start)
                    carried[point] = at;
                break;
            default:
                // With no point to override, the preview moves the group itself and adds only the
                // carried points.
                return new PlacementOverrides { GroupPoint = (target.Guid, at), Points = carried };
        }

        return new PlacementOverrides { Points = carried };
    }

    /// <summary>
    /// The carried members' points shifted on the ground with the group, each keeping its height;
    /// points the move itself writes are left out. Empty unless the target carries and the group
    /// is a base.
    /// </summary>
    private Dictionary<short, Vec3i> Carried(
        GroupTarget target, GroupMove move, short own, IReadOnlyList<short> start, Vec3i position)
    {
        var carried = new Dictionary<short, Vec3i>();
        if (!target.Carry || _index.Group(target.Guid) is not { Kind: MissionUnitKind.Base } group)
            return carried;

        var moving = move switch
        {
            GroupMove.OwnPoint => new[] { own },
            GroupMove.RouteStart => start,
            _ => Array.Empty<short>(),
        };
        // Carried points shift by the drop's offset from the group's current point, and each keeps
        // its own height. For example, with the anchor at (1000, 2000), a drop at (1500, 1800) and
        // a member at (1200, 2300, 40), the member goes to (1700, 2100, 40).
        var anchor = Point(own) ?? (start.Count > 0 ? Point(start[0]) : null) ?? Vec3i.Zero;
        foreach (var member in group.Members)
        {
            // Members standing on a point this move already writes are skipped, so they are not
            // shifted twice.
            if (MemberPoint(member) is not { } pointGuid || moving.Contains(pointGuid))
                continue;

            if (Point(pointGuid) is { } point)
                carried[pointGuid] = new Vec3i(
                    point.X + position.X - anchor.X, point.Y + position.Y - anchor.Y, point.Z);
        }

        return carried;
    }

    private void WriteGroup(GroupTarget target, Vec3i position)
    {
        var source = _source;
        var (move, own, start, groupHeight) = PlanGroup(target, position);

        // The carried cargo's offsets are worked out before the group's own points move, against
        // where those cargo points are right now.
        foreach (var (pointGuid, point) in Carried(target, move, own, start, position))
            source.SetPoint(pointGuid, point.X, point.Y, point.Z);

        switch (move)
        {
            case GroupMove.OwnPoint:
                source.SetPoint(own, position.X, position.Y, groupHeight);
                return;
            case GroupMove.RouteStart:
                // Route start points may repeat, so each shared point is written once.
                foreach (var point in start.Distinct())
                    source.SetPoint(point, position.X, position.Y, groupHeight);
                return;
        }

        // The point placed for the group becomes its own where it is not already.
        source.PlacePoint(own, 1, position.X, position.Y, groupHeight, out var guid);
        // As for objects, the group's position field is written only when PlacePoint returned a
        // different point.
        if (guid != own)
            source.SetField(MsnField.GroupPosition, target.Guid, guid);
    }

    /// <summary>Where a point of the mission sits, on its axes, whatever refers to it.</summary>
    private Vec3i? Point(short guid)
    {
        // Both -1 and a GUID with no point entry give null.
        if (guid == -1 || _source.Layout.Entry<MapPoint22>(guid) is not { Fields: { } path })
            return null;

        return new Vec3i(path.X, path.Y, path.Z);
    }

    /// <summary>
    /// The point a carried structure's record stands on, or null where it names none in the
    /// layout. Only structures count.
    /// </summary>
    private short? MemberPoint(ObjectKey key)
    {
        // Only structure rows count, and only when their position names a point present in the
        // layout.
        return key.Row == BaseRow
            && _source.Layout.Entry<BaseRosterEntry62>(key.Guid)?.Fields.PositionRef is { } position
            && Point(position) is not null
            ? position
            : null;
    }

    /// <summary>
    /// The height a flyer group flies at over a point: a point at zero counts as 5000; an asleep
    /// group keeps that height, an awake one has it flown over the terrain.
    /// </summary>
    private int FlyerHeight(short group, Vec3i point)
    {
        // A point at zero counts as 5000. An asleep group keeps that height, and an awake one
        // passes (x, y, 5000) to Flown over the terrain.
        var answer = new Vec3i(point.X, point.Y, point.Z == 0 ? 5000 : point.Z);
        return _index.Plan.Asleep(group) ? answer.Z : GroundStanding.Flown(_terrain, answer);
    }

    /// <summary>The move's name, as the refusal line says it.</summary>
    private string Describe(MoveTarget target) =>
        target switch
        {
            ObjectTarget { Key: var key } => _index.Plan.Object(key)?.TypeName ?? "the object",
            GroupTarget { Guid: var guid } => $"group {_index.Group(guid)?.Number}",
            _ => _features.Describe(target),
        };
}
