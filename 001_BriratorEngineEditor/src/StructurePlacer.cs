using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Adds structures to a mission, and adds them in other ways: a template of several structures at
/// once, and a new structure joined into an existing group. Each appends the roster records as one
/// edit and records it for undo.
/// </summary>
internal sealed class StructurePlacer
{
    private readonly MissionDocument _source;
    private readonly MissionScene _scene;
    private readonly SimWorld _world;
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;
    private readonly BaseFormationTable _formations;

    public StructurePlacer(
        MissionDocument source,
        MissionScene scene,
        MissionIndex index,
        EditHistory history,
        SceneSync sync,
        SelectionState selection,
        BaseFormationTable formations)
    {
        _source = source;
        _scene = scene;
        _world = scene.World;
        _index = index;
        _history = history;
        _sync = sync;
        _selection = selection;
        _formations = formations;
    }

    /// <summary>Base roster number for structures.</summary>
    private const short BaseRoster = 2;

    /// <summary>Formation id for a group that is not a convoy.</summary>
    private const short Formation = 0;

    /// <summary>Rosters 6, 7, 14 and 16.</summary>
    private const int PointRow = 6;
    private const int HeadingRow = 7;
    private const int BaseRow = 14;
    private const int GroupRow = 16;

    private HeightGrid Terrain => _world.Terrain;

    /// <summary>Why a structure cannot be added, or null when one can.</summary>
    public string? WhyNoAdd => RosterLimits.WhyNoRoom(_source.Layout!, BaseRow, 1);

    /// <summary>Add a structure of a class as a group of its own, or into a group; null, or the reason.</summary>
    public string? Add(
        int typeIndex,
        MissionSide side,
        int x,
        int y,
        short? joinGroup = null)
    {
        var why = WhyNoAdd;
        if (why is not null) return why;

        if (joinGroup is { } group)
            return Join(typeIndex, group, x, y);

        var source = _source;
        // The height comes from the terrain at x and y, so the placed point sits on the ground.
        var position = new Vec3i(x, y, Terrain.HeightAtWorld(x, y));
        // Stays -1 until the edit runs; the Append inside the closure writes the new index, and
        // Commit reads it only after the edit has run.
        var structure = (short)-1;

        return Commit(
            typeIndex,
            () => source.Change(() =>
            {
                // The point and heading are appended before the group, because the group record
                // refers to both.
                source.Append(
                    PointRow, Point(position), out var point);
                // Runs inside the same change, so any heading it writes is undone together with
                // the structure.
                var heading = ZeroHeading(source);
                // The structure must exist before the group, because the group lists it as its
                // first member.
                source.Append(
                    BaseRow, Structure(typeIndex), out structure);
                source.Append(
                    GroupRow, Group([structure], point, heading, side, Formation, false),
                    out _);
            }),
            () => structure);
    }

    /// <summary>Why a whole template cannot be added, or null when it can.</summary>
    public string? WhyNoBase(BaseTemplate template) =>
        RosterLimits.WhyNoRoom(_source.Layout!, BaseRow, template.Types.Count);

    /// <summary>Add a whole base as one group; null, or the reason.</summary>
    public string? AddBase(
        BaseTemplate template,
        MissionSide side,
        int x,
        int y)
    {
        // Room is checked for every template type at once, so a base is never half added.
        var why = WhyNoBase(template);
        if (why is not null) return why;

        var source = _source;
        var position = new Vec3i(x, y, Terrain.HeightAtWorld(x, y));
        // Filled in template order, so structures[i] pairs with template.Types[i] in the type
        // check after the edit.
        var structures = new short[template.Types.Count];
        var group = (short)-1;

        return Commit(
            () => source.Change(() =>
            {
                source.Append(
                    PointRow, Point(position), out var point);
                var heading = ZeroHeading(source);

                for (var i = 0; i < structures.Length; i++)
                    source.Append(
                        BaseRow,
                        Structure(template.Types[i]),
                        out structures[i]);

                source.Append(
                    GroupRow,
                    Group(structures, point, heading, side,
                        (short)template.FormationId, true),
                    out group);
            }),
            () => [.. structures.Select((guid, slot) =>
                (guid, template.Types[slot]))],
            () => new GroupSelection(group));
    }

    /// <summary>Place a whole base's spots, as the engine would now, without adding it.</summary>
    public IReadOnlyList<MissionMemberPlace> BasePlaces(
        BaseTemplate template, int x, int y)
    {
        // Uses the same inputs AddBase writes: zero heading, the template's formation and ground
        // painting on. The preview spots therefore match the placed base.
        var group = MissionPlacementRules.GroupSetup(
            MissionUnitKind.DedicatedStructure,
            new Vec3i(x, y, Terrain.HeightAtWorld(x, y)),
            MissionPlacementRules.HeadingFromDegrees(0),
            Array.Empty<Vec3i>(),
            template.FormationId, true, _formations);

        // Gives one spot per template type, indexed by its slot.
        return [.. template.Types.Select((_, slot) =>
            MissionPlacementRules.PlaceStructure(
                group, _formations, slot))];
    }

    /// <summary>
    /// Why a structure cannot be added into a group, or null when it can: a base or dedicated
    /// defence group with a member slot unused.
    /// </summary>
    public string? WhyNotJoin(short group)
    {
        if (WhyNoAdd is { } room) return room;

        if (_index.Group(group) is not { } g)
            return "Not found.";

        if (g.IsSquad || g.Kind != MissionUnitKind.DedicatedStructure)
            return "It is not a group of structures.";

        // A negative slot means all 20 member references are in use.
        return _source.FreeMemberSlot(group) >= 0
            ? null
            : "It already has 20 members, as many as a group holds.";
    }

    private string? Join(
        int typeIndex, short groupGuid, int x, int y)
    {
        var why = WhyNotJoin(groupGuid);
        if (why is not null) return why;

        var source = _source;
        // The slot is chosen after WhyNotJoin succeeds and before the change runs.
        var member = source.FreeMemberSlot(groupGuid);
        var position = new Vec3i(x, y, Terrain.HeightAtWorld(x, y));
        var structure = (short)-1;

        return Commit(
            typeIndex,
            () => source.Change(() =>
            {
                source.Append(
                    PointRow, Point(position), out var point);

                var record = Structure(typeIndex);
                // A structure joining a group carries its own point. A structure that forms a new
                // group leaves PositionRef at -1, and its group holds the point.
                record.PositionRef = point;
                source.Append(BaseRow, record, out structure);
                // Writes the new structure's index into the chosen member slot of the group.
                source.SetField(
                    MsnField.GroupMember(member), groupGuid, structure);
            }),
            () => structure);
    }

    /// <summary>The reason the last requested join failed; null on success.</summary>
    public string? Failure { get; private set; }

    /// <summary>Why a slot cannot be filled; null when it can.</summary>
    public string? WhyNotFillSlot(short group, int slot)
    {
        if (WhyNoAdd is { } room) return room;

        if (_index.Group(group) is not { } g)
            return "Not found.";

        if (g.IsSquad || g.Kind != MissionUnitKind.DedicatedStructure)
            return "It is not a group of structures.";

        // Valid slots are 0 to 19, matching the 20 member references of a group.
        if (slot < 0 || slot >= 20)
            return "A group holds 20 members.";

        return !_source.MemberSlotFree(group, slot)
            ? "Another version of the mission has a member in this place."
            : null;
    }

    /// <summary>
    /// Why a structure of a class cannot be put into that place: a convoy's ground vehicles go
    /// into its first 4 places.
    /// </summary>
    public string? WhyNotJoinSlot(
        short group, int slot, int typeIndex)
    {
        var why = WhyNotFillSlot(group, slot);
        if (why is not null) return why;

        // Slots 0 to 3 are a convoy's first 4 places. Only later slots refuse a ground vehicle.
        return slot > 3 &&
            BaseObject.IsGroundVehicle(typeIndex) &&
            VehicleGroups.IsConvoy(
                _source, group, BaseObject.IsGroundVehicle)
            ? "A convoy takes ground vehicles in its first " +
                "4 places, the ones that " +
                "can lead it."
            : null;
    }

    /// <summary>Remember a single join until the UI moves at its valid moment.</summary>
    public void RequestJoin(short group, int slot, int typeIndex) =>
        _requested = () => JoinSlot(typeIndex, group, slot);

    /// <summary>Run a requested single join; what it filled, or the reason.</summary>
    public void RunRequest()
    {
        if (_requested is not { } join) return;

        // Cleared before running, so a failed join is not retried on the next call.
        _requested = null;
        Failure = join();
    }

    private string? JoinSlot(int typeIndex, short groupGuid, int slot)
    {
        var why = WhyNotJoinSlot(groupGuid, slot, typeIndex);
        if (why is not null) return why;

        var source = _source;
        var structure = (short)-1;

        // Passes select false, so filling a slot leaves the current selection as it was.
        return Commit(
            typeIndex,
            () => source.Change(() =>
            {
                // No point is appended here; the record keeps PositionRef -1.
                source.Append(
                    BaseRow, Structure(typeIndex), out structure);
                source.SetField(
                    MsnField.GroupMember(slot), groupGuid, structure);
            }),
            () => structure,
            false);
    }

    /// <summary>
    /// Holds at most one pending join. A later RequestJoin replaces an earlier one that has not
    /// run.
    /// </summary>
    private Func<string?>? _requested;

    /// <summary>
    /// structure() is read lazily, after the edit has run and written the index.
    /// </summary>
    private string? Commit(
        int typeIndex,
        Func<MsnEdit> add,
        Func<short> structure,
        bool select = true) =>
        Commit(add, () => new[] { (structure(), typeIndex) },
            select ? () => new ObjectSelection(BaseRow, structure()) : null);

    private string? Commit(
        Func<MsnEdit> add,
        Func<IReadOnlyList<(short guid, int typeIndex)>> structures,
        Func<EditorSelection>? selected)
    {
        MsnEdit edit;

        try
        {
            // An InvalidOperationException from the run becomes the returned reason, and nothing
            // is recorded.
            edit = _sync.Run(add);
        }
        catch (InvalidOperationException e)
        {
            return e.Message;
        }

        // If any new structure is missing from the index, the whole edit is undone. This leaves no
        // partial base and no history entry.
        foreach (var (guid, typeIndex) in structures())
        {
            if (_index.ObjectOf(new ObjectKey(BaseRow, guid)) is null)
            {
                _sync.Undo(edit);
                return $"The install has no structure type {typeIndex}.";
            }
        }

        // The edit goes into history only after every structure has passed the check.
        _history.Record(new RecordsEdit(_sync, edit));

        if (selected is not null)
            _selection.Current = selected();

        return null;
    }

    /// <summary>A structure of a class, outside the mission, to preview placing it.</summary>
    public SceneObject Ghost(int typeIndex, MissionSide side) =>
        _scene.CreateObject(new MissionPlacement(
            MissionUnitKind.DedicatedStructure, typeIndex, null,
            -1, -1, Vec3i.Zero, 0, Array.Empty<short>(), Array.Empty<short>(), false, -1,
            side, 0, false, null, null, -1, -1,
            100, new OutOfActionReport(
                Unset(10),
                Unset(10)), null, null));

    /// <summary>
    /// -1 marks each reference as unset; StartingCondition is 100.
    /// </summary>
    private static BaseRosterEntry62 Structure(int typeIndex) => new()
    {
        ConditionRef = -1,
        RandomTableKey = -1,
        Unk06 = -1,
        TypeIndex = (short)typeIndex,
        PositionRef = -1,
        HeadingRef = -1,
        OutOfActionReport = Unset(20),
        EngagementActionRef = -1,
        DefeatActionRef = -1,
        StartingCondition = 100,
    };

    /// <summary>The mission's zero heading, written once if it has none.</summary>
    private static short ZeroHeading(MissionDocument source)
    {
        // Reuses an existing zero heading, so repeated adds do not each write a heading; -1 means
        // there is none.
        var heading = source.ShareableHeading(0);
        if (heading != -1) return heading;

        source.Append(HeadingRow, new Heading10
        {
            ConditionRef = -1,
            RandomTableKey = -1,
            Unk06 = -1,
            Degrees = 0,
        }, out heading);
        return heading;
    }

    private static MapPoint22 Point(Vec3i position) => new()
    {
        ConditionRef = -1,
        RandomTableKey = -1,
        Unk06 = -1,
        X = position.X,
        Y = position.Y,
        Z = position.Z,
    };

    /// <summary>
    /// MemberRefs is padded to 20 with -1. For example, 3 structures give 3 indices plus 17 unset.
    /// More than 20 makes the count negative, which Enumerable.Repeat rejects.
    /// </summary>
    private static MissionGroup164 Group(
        IReadOnlyList<short> structures, short point, short heading,
        MissionSide side, short formation,
        bool paintsGround) =>
        new()
        {
            ConditionRef = -1,
            CompoundConditionPartner = -1,
            PaintsGround = paintsGround ? (short)1 : (short)0,
            MemberKind = BaseRoster,
            FormationId = formation,
            PositionRef = point,
            HeadingRef = heading,
            RouteRef = -1,
            MemberRefs = [.. structures.Concat(Unset(20 - structures.Count))],
            OrderRefs = Unset(10),
            Side = (short)side,
            DeploymentActionRef = -1,
            OutOfActionReport = Unset(20),
            MapShown = -1,
        };

    private static short[] Unset(int count) => [.. Enumerable.Repeat((short)-1, count)];
}
