/*
 * Turns a selected waypoint, trigger area corner or circle radius into a move target, checks it
 * against the mission index, and carries out the move on the mission document. A target either
 * moves in place, so every record sharing its map points moves with it, or, when detached, gets
 * fresh points of its own through GiveOwnPoint. SharersOf lists the other records an in-place move
 * would also drag along. PointsOf and EntriesOf list a waypoint's map points and route entries in
 * the same order, which GiveOwnPoint relies on when writing back. Radius moves go through
 * RadiusAt, the rounded distance from the circle's centre.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Numerics;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// What can be moved and where its position lives.
/// </summary>
internal sealed class FeatureMoves
{
    /// <summary>
    /// Layout rows that route and trigger area records are found in; SharersOf also tells a route's
    /// or area's own references apart from others by these rows.
    /// </summary>
    private const int RouteRow = 8;
    private const int AreaRow = 9;

    private readonly MissionDocument _source;
    private readonly MissionIndex _index;

    /// <summary>
    /// Returned as a reason by WhyFixed and WhyFixedArea, and used as the exception message when
    /// EntriesOf or PointsOf meet a route or area that is no longer indexed.
    /// </summary>
    public const string AreaGone = "Not found.";

    public FeatureMoves(MissionDocument source, MissionIndex index)
    {
        _source = source;
        _index = index;
    }

    /// <summary>Whether a target moves a position at all.</summary>
    public static bool Moves(MoveTarget target) =>
        target is WaypointTarget or AreaCornerTarget or AreaRadiusTarget;

    /// <summary>
    /// Returns null for a negative waypoint index, a route missing from the index, or an index past
    /// the route's points.
    /// </summary>
    public WaypointTarget TargetOf(RouteSelection selection)
    {
        if (selection.Waypoint < 0)
        {
            return null;
        }

        var route = _index.Route(selection.Guid);
        if (route is null || selection.Waypoint >= route.Points.Count)
        {
            return null;
        }

        // WithLast is set for waypoint 0 of a closed route, so that its first and last entries
        // move together.
        return new WaypointTarget(selection.Guid, selection.Waypoint,
            selection.Waypoint == 0 && route.Closed, false);
    }

    /// <summary>What an area is to move with. A round area is its radius and its corner,
    /// any other shape its two corners.</summary>
    public IReadOnlyList<MoveTarget> TargetsOf(short area)
    {
        // A fixed or missing area gives no targets at all.
        if (WhyFixedArea(area) is not null || _index.Area(area) is null)
        {
            return [];
        }

        return _index.Area(area).Area.Shape == MissionTriggerShape.Circle
            ? [new AreaRadiusTarget(area), new AreaCornerTarget(area, 0, false)]
            : [new AreaCornerTarget(area, 0, false), new AreaCornerTarget(area, 1, false)];
    }

    /// <summary>Why this area's corners cannot be moved, or null when they can.
    ///
    /// <see cref="AreaGone"/> says the area is not in the mission, and this says why it
    /// is there but cannot be moved.</summary>
    public string WhyFixedArea(short area)
    {
        if (_index.Area(area) is not null)
        {
            return null;
        }

        // The index lacks the area; if the layout still holds a record for it, the area exists but
        // is absent from the index, so the longer reason is given instead of AreaGone.
        return _source.Layout.Entry(AreaRow, area) is not null
            ? "A corner or its center references a position the mission does not have, so it " +
              "cannot be moved or reshaped."
            : AreaGone;
    }

    /// <summary>Why a target cannot be moved, or null when it can.
    ///
    /// <see cref="AreaGone"/> says the waypoint or the area is not in the mission.</summary>
    public string WhyFixed(MoveTarget target)
    {
        if (target is WaypointTarget waypoint)
        {
            var route = _index.Route(waypoint.Route);
            // A waypoint is movable only while its route is indexed and its index is still within
            // the route's points.
            return route is not null && waypoint.Index < route.Points.Count ? null : AreaGone;
        }

        // Any other target type throws rather than returning a reason.
        return target switch
        {
            AreaCornerTarget corner => WhyFixedArea(corner.Area),
            AreaRadiusTarget radius => WhyFixedArea(radius.Area),
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
    }

    /// <summary>
    /// Lists every reference to this waypoint's map points except the route's own entries for it,
    /// so the result is what else would move with it in place; a fixed waypoint gives none.
    /// </summary>
    public IReadOnlyList<PointRef> SharersOf(WaypointTarget target)
    {
        if (WhyFixed(target) is not null)
        {
            return [];
        }

        var entries = EntriesOf(target);
        // The route's list may be copied from another record; references from that source record
        // count as the route's own too.
        WordSource? list = _source.Layout.Entry(RouteRow, target.Route)?.Supplier(4);
        // Distinct keeps a point shared by a closed route's first and last entries from being
        // looked up twice.
        return PointsOf(target).Distinct()
            .SelectMany(_source.PointRefs)
            .Where(reference => !(reference.Record.Row == RouteRow && entries.Contains(reference.Field) &&
                                  (reference.Record == list?.CopiedFrom ||
                                   _source.RecordAt(reference.Record)?.GUID == target.Route)))
            .ToList();
    }

    public IReadOnlyList<PointRef> SharersOf(AreaCornerTarget target)
    {
        // Only a corner backed by exactly one point has sharers; the area's own field for this
        // corner is filtered out below by comparing the field number with the corner number.
        if (WhyFixed(target) is not null || PointsOf(target) is not [short point])
        {
            return [];
        }

        return _source.PointRefs(point)
            .Where(reference => !(reference.Record.Row == AreaRow && reference.Field == target.Corner &&
                                  _source.RecordAt(reference.Record)?.GUID == target.Area))
            .ToList();
    }

    /// <summary>Where a target is. The order of the corners is as it is stored.</summary>
    public Vec3i PositionOf(MoveTarget target)
    {
        // Each case falls through to the throw when its route or area is missing from the index.
        switch (target)
        {
            case WaypointTarget waypoint when _index.Route(waypoint.Route) is { } route:
                return route.Points[waypoint.Index];

            case AreaCornerTarget corner when _index.Area(corner.Area)?.Area is { } area:
                // Corners are flat, so their Z is always 0.
                return corner.Corner == 0
                    ? new Vec3i(area.A.X, area.A.Y, 0)
                    : new Vec3i(area.B.X, area.B.Y, 0);

            case AreaRadiusTarget radius when _index.Area(radius.Area)?.Area is { } area:
                // The radius handle sits due east of centre A: centre (100, 200) with radius 50
                // gives (150, 200, 0).
                return new Vec3i(area.A.X + area.Radius, area.A.Y, 0);
        }

        throw new ArgumentOutOfRangeException(nameof(target));
    }

    /// <summary>What moving a target to a position becomes in a placement plan.</summary>
    public PlacementOverrides Overrides(MoveTarget target, Vec3i position)
    {
        // Arm order matters, since the general waypoint/corner arm would also catch detached
        // targets. The radius goes through StoredRadius and back, so the plan shows the value that
        // will actually be stored.
        return target switch
        {
            WaypointTarget waypoint when waypoint.Detach => new PlacementOverrides
            {
                DetachedWaypoint = (waypoint.Route, EntriesOf(waypoint), position),
            },
            AreaCornerTarget corner when corner.Detach => new PlacementOverrides
            {
                DetachedCorner = (corner.Area, corner.Corner, position),
            },
            WaypointTarget or AreaCornerTarget => new PlacementOverrides
            {
                Points = PointsOf(target).Distinct().ToDictionary(point => point, _ => position),
            },
            AreaRadiusTarget radius => new PlacementOverrides
            {
                Radius = (radius.Area,
                    TriggerAreaEditing.Radius(TriggerAreaEditing.StoredRadius(RadiusAt(radius, position)))),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
    }

    /// <summary>Whether moving the radius through this spot would leave the circle as it
    /// is stored.</summary>
    public bool Unchanged(AreaRadiusTarget target, Vec3i position)
    {
        // False when the layout has no trigger area record; otherwise spots whose radius rounds to
        // the same stored value as the stored field count as unchanged.
        return _source.Layout.Entry<TriggerArea12>(target.Area)?.Fields is { } fields &&
               TriggerAreaEditing.StoredRadius(RadiusAt(target, position)) == fields.SecondPointOrRadius;
    }

    /// <summary>How far a circle's edge is from its centre through this spot.</summary>
    public int RadiusAt(AreaRadiusTarget target, Vec3i position)
    {
        // With the area missing, the centre falls back to the spot itself, giving radius 0.
        Vec3i centre = _index.Area(target.Area)?.Area.A ?? position;
        // Differences are taken in double so subtracting and squaring large coordinates cannot
        // overflow int.
        double east = (double)position.X - centre.X;
        double north = (double)position.Y - centre.Y;
        // Rounded and capped at int.MaxValue before the cast; a spot at (3, 4) from centre (0, 0)
        // gives 5.
        return (int)Math.Min(Math.Round(Math.Sqrt((east * east) + (north * north))), int.MaxValue);
    }

    public void Write(MoveTarget target, Vec3i position)
    {
        switch (target)
        {
            // In-place moves write the new position into every distinct point, so all its sharers
            // move too.
            case WaypointTarget { Detach: false } or AreaCornerTarget { Detach: false }:
                foreach (short point in PointsOf(target).Distinct())
                {
                    _source.SetPoint(point, position.X, position.Y, position.Z);
                }
                return;

            case AreaRadiusTarget radius:
                TriggerAreaEditing.SetRadius(_source, radius.Area, RadiusAt(radius, position));
                return;
        }

        // Only detached waypoints and corners reach here.
        GiveOwnPoint(target, position);
    }

    /// <summary>What this target is called in a list of movements.</summary>
    public string Describe(MoveTarget target)
    {
        return target switch
        {
            WaypointTarget waypoint => $"{MissionText.WaypointInSentence(waypoint.Index)} of " +
                                       $"route {_index.Route(waypoint.Route)?.Number}",
            AreaCornerTarget corner => $"corner {corner.Corner + 1} of trigger area " +
                                       $"{_index.Area(corner.Area)?.Number}",
            AreaRadiusTarget radius => $"the radius of trigger area {_index.Area(radius.Area)?.Number}",
            _ => target.ToString(),
        };
    }

    /// <summary>Give a target its own position in map points, somewhere it is not shared.
    ///
    /// Only a point the target does not already have is written back to its record.</summary>
    private void GiveOwnPoint(MoveTarget target, Vec3i position)
    {
        short[] points = PointsOf(target);

        // Passed to PlacePoint as its space argument: 0 when the route's list is copied from
        // another record, otherwise 1.
        int space = target is WaypointTarget { Route: { } route } &&
                    _source.Layout.Entry(RouteRow, route)?.Supplier(4).CopiedFrom is not null
            ? 0
            : 1;

        // True when several entries share one point, as at both ends of a closed route; a single
        // new point is then placed and used for all of them, keeping them joined.
        bool round = points.Length > 1 && points.All(point => point == points[0]);

        short[] own;
        if (round)
        {
            _source.PlacePoint(points[0], space * points.Length,
                position.X, position.Y, position.Z, out short one);
            own = Array.ConvertAll(points, _ => one);
        }
        else
        {
            own = new short[points.Length];
            for (int index = 0; index < points.Length; index++)
            {
                // Otherwise each point is placed separately, one new point per entry.
                _source.PlacePoint(points[index], space, position.X, position.Y, position.Z, out own[index]);
            }
        }

        switch (target)
        {
            case WaypointTarget waypoint:
                var entries = EntriesOf(waypoint);
                for (int index = 0; index < entries.Count; index++)
                {
                    // points and own line up with entries index by index, because PointsOf and
                    // EntriesOf use the same order; only entries whose point actually changed are
                    // rewritten.
                    if (own[index] != points[index])
                    {
                        _source.SetWaypoint(waypoint.Route, entries[index], own[index]);
                    }
                }
                break;

            // Corner 0 is stored in PointRef and corner 1 in SecondPointOrRadius; nothing is
            // written when the placed point is the one already held.
            case AreaCornerTarget corner when own[0] != points[0]:
                _source.SetArea(corner.Area, area =>
                {
                    if (corner.Corner == 0)
                    {
                        area.PointRef = own[0];
                    }
                    else
                    {
                        area.SecondPointOrRadius = own[0];
                    }
                });
                break;
        }
    }

    /// <summary>
    /// Throws with AreaGone when the route is no longer indexed.
    /// </summary>
    private IReadOnlyList<int> EntriesOf(WaypointTarget waypoint)
    {
        IReadOnlyList<int> entries = _index.Route(waypoint.Route)?.Entries
                                     ?? throw new InvalidOperationException(AreaGone);

        // Mirrors PointsOf: with WithLast the first and last entries, otherwise the one at the
        // waypoint's index.
        return waypoint.WithLast ? [entries[0], entries[^1]] : [entries[waypoint.Index]];
    }

    private short[] PointsOf(MoveTarget target)
    {
        switch (target)
        {
            case WaypointTarget waypoint:
            {
                IReadOnlyList<short> points = _index.Route(waypoint.Route)?.PointGuids
                                              ?? throw new InvalidOperationException(AreaGone);
                return waypoint.WithLast ? [points[0], points[^1]] : [points[waypoint.Index]];
            }

            case AreaCornerTarget corner:
            {
                PlannedArea area = _index.Area(corner.Area)
                                   ?? throw new InvalidOperationException(AreaGone);
                // A corner number beyond the area's points gives an empty array.
                return corner.Corner < area.PointGuids.Count ? [area.PointGuids[corner.Corner]] : [];
            }
        }

        // Radius targets have no map points of their own and throw here.
        throw new ArgumentOutOfRangeException(nameof(target));
    }
}
