/*
 * Holds one planned deployment group and indexes a mission layout's planned groups, objects,
 * routes, areas and actions for lookup by guid or key. LayoutPlan keeps the lists it was given and
 * builds a dictionary for each at construction, so lookups are constant time. Its lookups return
 * null for unknown keys. Asleep combines a group lookup with the layout's order entry to judge a
 * group's first order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Silk.NET.Maths;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

// One deployable group.
internal sealed record PlannedGroup(
    short Guid, int Position, MissionUnitKind Kind, MissionSide Side,
    short DeploymentAction, bool Waiting, short ArrivalVerb, MissionGroupSetup Setup,
    short OwnPoint, IReadOnlyList<short> StartPoints, IReadOnlyList<short> Orders,
    IReadOnlyList<ObjectKey> Members, MissionBasePad Pad)
{
    public int Number => MissionText.Number(Position);

    public bool IsSquad => Position == 0;

    // Waiting groups that arrive by verbs 2 to 5 start off the scene.
    public bool OffScene => Waiting && Kind != MissionUnitKind.Bases &&
        ArrivalVerb is >= 2 and <= 5;
}

internal sealed class LayoutPlan(
    DorbeVia.Core.Data.File.Msn.MissionLayout layout,
    IReadOnlyList<PlannedGroup> groups,
    IReadOnlyList<PlannedObject> objects,
    IReadOnlyList<PlannedRoute> routes,
    IReadOnlyList<PlannedArea> areas,
    IReadOnlyList<PlannedAction> actions)
{
    /// <summary>
    /// Duplicate group guids are tolerated, and the first group in list order wins.
    /// </summary>
    private readonly Dictionary<short, PlannedGroup> _groups = groups.GroupBy(group => group.Guid).ToDictionary(same => same.Key, same => same.First());
    /// <summary>
    /// Unlike groups, a duplicate object key, or a duplicate route, area or action guid below,
    /// makes ToDictionary throw an ArgumentException here.
    /// </summary>
    private readonly Dictionary<ObjectKey, PlannedObject> _objects = objects.ToDictionary(placed => placed.Key);
    private readonly Dictionary<short, PlannedRoute> _routes = routes.ToDictionary(route => route.Guid);
    private readonly Dictionary<short, PlannedArea> _areas = areas.ToDictionary(area => area.Guid);
    private readonly Dictionary<short, PlannedAction> _actions = actions.ToDictionary(action => action.Guid);

    public DorbeVia.Core.Data.File.Msn.MissionLayout Layout { get; } = layout;
    public IReadOnlyList<PlannedGroup> Groups { get; } = groups;
    public IReadOnlyList<PlannedObject> Objects { get; } = objects;
    public IReadOnlyList<PlannedRoute> Routes { get; } = routes;
    public IReadOnlyList<PlannedArea> Areas { get; } = areas;
    public IReadOnlyList<PlannedAction> Actions { get; } = actions;

    public PlannedGroup? Group(short guid) => _groups.GetValueOrDefault(guid);

    // Should this group appear asleep? Only when its first order has verb 4.
    public bool Asleep(short guid)
    {
        var orders = Group(guid)?.Orders;
        // The pattern fails on an unknown group, an empty order list or a first order of -1, and a
        // missing layout entry yields null, which is not 4, so each case gives false.
        return orders is [not -1, ..] && Layout.Entry<DorbeVia.Core.Data.File.Msn.MissionOrder22>(orders[0])?.Fields.Verb == 4;
    }
    public PlannedObject? Object(ObjectKey key) => _objects.GetValueOrDefault(key);
    public PlannedRoute? Route(short guid) => _routes.GetValueOrDefault(guid);
    public PlannedArea? Area(short guid) => _areas.GetValueOrDefault(guid);
    public PlannedAction? Action(short guid) => _actions.GetValueOrDefault(guid);
}
