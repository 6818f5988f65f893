using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.World;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;

namespace Brirator.Engine.Editor;

/// <summary>
/// Carries out the flyer tool: adds a flyer of the chosen type to the mission, either as a new group
/// or into an existing one. Every change is recorded as one edit, so it can be undone.
/// </summary>
/// <remarks>Not thread safe.</remarks>
internal sealed class FlyerPlacer
{
    /// <summary>The flyer roster table's number.</summary>
    private const int FlyerRow = 13;

    private readonly MissionDocument _source;
    private readonly MissionScene _scene;
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;
    private readonly UnitTypeNames _names;

    /// <summary>The edit the grid asked for this frame. It is run by <see cref="RunRequest"/>, not while
    /// the flyer table is being drawn.</summary>
    private Func<string>? _requested;

    public FlyerPlacer(MissionDocument source, MissionScene scene, MissionIndex index,
        EditHistory history, SceneSync sync, SelectionState selection, UnitTypeNames names)
    {
        _source = source;
        _scene = scene;
        _index = index;
        _history = history;
        _sync = sync;
        _selection = selection;
        _names = names;
    }

    /// <summary>Why a flyer cannot be added to this mission, or null.</summary>
    public string? WhyNoAdd => FlyerGroups.WhyNoAdd(_source);

    /// <summary>
    /// Adds <paramref name="typeIndex"/>, either as a new group for <paramref name="side"/> at
    /// (<paramref name="x"/>, <paramref name="y"/>), or, when <paramref name="joinGroup"/> is set, as
    /// an extra member of that group. Returns why it did not happen instead, or null on success.
    /// </summary>
    public string? Add(int typeIndex, MissionSide side, int x, int y, short? joinGroup = null)
    {
        // The mission-wide reason is checked first, so it is the one reported even when the type
        // number is also unknown.
        if (WhyNoAdd is { } why)
            return why;
        if (_names[typeIndex] is null)
            return $"There is no flyer type {typeIndex}.";

        MissionDocument source = _source;
        FlyerRosterEntry102 flyer = FlyerGroups.Machine((short)typeIndex);
        // Stays -1 until the add runs and sets it through its out parameter. Commit reads it
        // through the closure only after that.
        short added = -1;
        Func<string?> commit;

        // Only a join is checked up front. A new group relies on the add itself throwing when it
        // cannot be made.
        if (joinGroup is { } group)
        {
            if (WhyNotJoin(group) is { } whyNot)
                return whyNot;
            commit = () => Commit(typeIndex, () => FlyerGroups.Join(source, group, flyer, out added), () => added);
        }
        else
        {
            commit = () => Commit(typeIndex,
                () => FlyerGroups.Create(source, flyer, (short)side, x, y, out added, out _),
                () => added);
        }
        // The commit is built and run at once, so the locals it captures are never shared between
        // two adds.
        return commit();
    }

    /// <summary>Why a member cannot be added to the flyer group <paramref name="group"/>, or null.</summary>
    public string? WhyNotJoin(short group)
        => _index.Group(group) is null ? "Not found." : FlyerGroups.WhyNoJoin(_source, group);

    /// <summary>Why the last grid request could not be carried out, or null when it was, or when none
    /// has been run yet.</summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Why <paramref name="slot"/> of the flyer group <paramref name="group"/> cannot be filled, or null.
    /// </summary>
    public string? WhyNotFillSlot(short group, int slot)
        => WhyNoAdd ?? (_index.Group(group) is null
            ? "Not found."
            : FlyerGroups.WhyNoJoinSlot(_source, group, slot));

    /// <summary>Asks for <paramref name="slot"/> of <paramref name="group"/> to be filled with
    /// <paramref name="typeIndex"/>. The edit is run by <see cref="RunRequest"/> between two frames
    /// rather than while the flyer table is being drawn.</summary>
    public void RequestJoin(short group, int slot, int typeIndex)
        => _requested = () => JoinSlot(typeIndex, group, slot);

    /// <summary>Carries out the edit that has been asked for since the last call, or nothing.</summary>
    public void RunRequest()
    {
        // The request is cleared before it runs, so it runs once even if it fails.
        if (_requested is { } request)
        {
            _requested = null;
            // Replaced on every run, which clears an earlier failure once a request succeeds.
            Failure = request();
        }
    }

    /// <summary>Fills <paramref name="slot"/> of flyer group <paramref name="group"/> with
    /// <paramref name="typeIndex"/>.</summary>
    private string? JoinSlot(int typeIndex, short group, int slot)
    {
        // Checked when the request runs, not when it was asked for, so it sees the mission as it
        // stands between frames.
        if (WhyNotFillSlot(group, slot) is { } why)
            return why;
        if (_names[typeIndex] is null)
            return $"There is no flyer type {typeIndex}.";

        MissionDocument source = _source;
        FlyerRosterEntry102 flyer = FlyerGroups.Machine((short)typeIndex);
        short added = -1;
        // Filling a slot leaves the current selection as it is.
        return Commit(typeIndex, () => FlyerGroups.JoinSlot(source, group, slot, flyer, out added), () => added, select: false);
    }

    /// <summary>
    /// A scene object for <paramref name="typeIndex"/> on <paramref name="side"/> that is not recorded
    /// in the mission. Null when the install's roster has no type there.
    /// </summary>
    public SceneObject? Ghost(int typeIndex, MissionSide side)
        => _names[typeIndex] is not { } named ? null : _scene.CreateObject(new MissionPlacement(MissionUnitKind.Flyer, typeIndex, named,
            Group: -1, Slot: -1, Position: Vec3i.Zero, Heading: 0,
            WeaponRefs: System.Array.Empty<short>(), WeaponSecondary: System.Array.Empty<short>(),
            Squad: false, CrossedOn: -1, Side: side, AiCruiseSpeed: 0, AiRadarActive: false,
            FormationOffset: null, FlyerFormationOffset: null, DeployAt: -1, UrgentAt: -1, StartingCondition: 100,
            OutOfActionReport.None, null, null));

    /// <summary>
    /// Runs <paramref name="add"/>, records it as one edit and, when <paramref name="select"/> is set,
    /// selects the member just placed. Returns why it did not happen, or null on success.
    /// </summary>
    private string? Commit(int typeIndex, Func<MsnEdit> add, Func<short> flyer, bool select = true)
    {
        MsnEdit edit;
        // Only InvalidOperationException becomes a reason; any other exception propagates. flyer()
        // must not be read before this, because it returns -1 until the add has run.
        try { edit = _sync.Run(add); }
        catch (InvalidOperationException ex) { return ex.Message; }

        // An edit whose flyer does not show up in the scene is taken back.
        short flyerType = flyer();
        if (_index.ObjectOf(new ObjectKey(FlyerRow, flyerType)) is null)
        {
            // Taken back before anything is recorded, so the history never holds an edit with no
            // scene object.
            _sync.Undo(edit);
            return $"The install has no flyer type {typeIndex}.";
        }

        // Recorded only once the flyer is known to be in the scene.
        _history.Record(new RecordsEdit(_sync, edit));
        // The selection is keyed by the roster table and the new entry's number, the same key the
        // scene lookup used.
        if (select)
            _selection.Current = new ObjectSelection(FlyerRow, flyerType);
        return null;
    }
}
