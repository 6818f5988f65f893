using System;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Places ground vehicles into a mission's vehicle convoys.
///
/// A vehicle either joins a convoy the mission already has or founds a new one. A group
/// that is not a convoy is handed to the structure placer instead.
/// </summary>
sealed class VehiclePlacer
{
    /// <summary>The row type under which a placed vehicle is looked up and selected.</summary>
    const int BaseRow = 14;

    readonly MissionDocument _source;
    readonly MissionIndex _index;
    readonly EditHistory _history;
    readonly SceneSync _sync;
    readonly SelectionState _selection;
    readonly StructurePlacer _structures;

    public VehiclePlacer(MissionDocument source, MissionIndex index, EditHistory history, SceneSync sync,
        SelectionState selection, StructurePlacer structures)
    {
        _source = source;
        _index = index;
        _history = history;
        _sync = sync;
        _selection = selection;
        _structures = structures;
    }

    /// <summary>Null when the mission has a free vehicle slot.</summary>
    public string WhyNoAdd => VehicleGroups.WhyNoAdd(_source);

    /// <summary>
    /// Places a ground vehicle of the chosen model type. With a group it joins the convoy
    /// led by that vehicle; without one it founds a convoy on the recorded side.
    /// </summary>
    public string Add(int typeIndex, MissionSide side, int x, int y, short? joinGroup = null)
    {
        // Callers get a reason string on failure and null on success.
        if (WhyNoAdd is { } why) return why;
        if (!BaseObject.IsGroundVehicle(typeIndex))
            return $"Structure type {typeIndex} is not a ground vehicle.";

        MissionDocument source = _source;
        BaseRosterEntry62 vehicle = VehicleGroups.Machine((short)typeIndex);
        // The edit sets this through its out parameter during _sync.Run, so Commit reads it
        // through a delegate only after the run.
        short added = -1;

        if (joinGroup is { } group)
        {
            // A group that is not a convoy goes to the structure placer.
            if (!IsConvoy(group)) return _structures.Add(typeIndex, side, x, y, group);
            if (WhyNotJoin(group) is { } whyNot) return whyNot;
            return Commit(typeIndex, () => VehicleGroups.Join(source, group, vehicle,
                BaseObject.IsGroundVehicle, out added), () => added);
        }

        short added2 = -1;
        // A new convoy is founded at x, y on the given side, which is cast to its short code.
        return Commit(typeIndex,
            () => VehicleGroups.Create(source, vehicle, (short)side, x, y, out added, out added2),
            () => added);
    }

    /// <summary>
    /// Why a group cannot take this vehicle, or null when it can. A convoy is asked directly;
    /// any other group is left to the structure placer.
    /// </summary>
    public string? WhyNotJoin(short group) =>
        IsConvoy(group)
            ? VehicleGroups.WhyNoJoin(_source, group, BaseObject.IsGroundVehicle)
            : _structures.WhyNotJoin(group);

    /// <summary>What this placement would add, drawn where it will land.</summary>
    public SceneObject? Ghost(int typeIndex, MissionSide side) => _structures.Ghost(typeIndex, side);

    bool IsConvoy(short group) => _index.Group(group) is not null
        && VehicleGroups.IsConvoy(_source, group, BaseObject.IsGroundVehicle);

    string? Commit(int typeIndex, Func<MsnEdit> add, Func<short> vehicle)
    {
        MsnEdit edit;
        // Only InvalidOperationException becomes a message; any other exception propagates.
        try { edit = _sync.Run(add); }
        catch (InvalidOperationException bad) { return bad.Message; }

        // The placed vehicle may have no object in the install: undo the edit in that case.
        short added = vehicle();
        if (_index.ObjectOf(new ObjectKey(BaseRow, added)) is null)
        {
            // This is undone through SceneSync without going into the history, so no undo step is
            // left behind.
            _sync.Undo(edit);
            return $"The install has no structure type {typeIndex}.";
        }

        _history.Record(new RecordsEdit(_sync, edit));
        // The new vehicle is selected under the same row type used for the lookup above.
        _selection.Current = new ObjectSelection(BaseRow, added);
        return null;
    }
}
