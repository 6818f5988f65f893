using System;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;


/// <summary>
/// Places a herc dragged from the palette into the mission: on a new group of its own,
/// joining an existing group, or filling a free slot of one.
/// </summary>
/// <remarks>
/// Each placement runs through the scene sync, is taken back when the new herc does not
/// reach the scene, and is otherwise recorded for undo and, unless it filled a slot,
/// selected.
/// </remarks>
internal sealed class HercPlacer
{
    /// <summary>
    /// The row of the mission's records the placed hercs are keyed by.
    /// </summary>
    private const int MechRow = 12;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="source">The mission file, whose records the edits target.</param>
    /// <param name="scene">The scene ghosts are made in.</param>
    /// <param name="index">Every object's record.</param>
    /// <param name="history">Where the edits are recorded for undo.</param>
    /// <param name="sync">The documents and the scene, kept in step.</param>
    /// <param name="selection">Where the selection lives.</param>
    /// <param name="fitter">Picks the loadout a new herc is fitted with.</param>
    /// <param name="names">The unit type names, to name a ghost.</param>
    public HercPlacer(MissionDocument source, MissionScene scene, MissionIndex index, EditHistory history, SceneSync sync, SelectionState selection, MachineFitter fitter, UnitTypeNames names)
    {
        _source = source;
        _scene = scene;
        _index = index;
        _history = history;
        _sync = sync;
        _selection = selection;
        _fitter = fitter;
        _names = names;
    }

    /// <summary>
    /// Why no herc can be placed in the mission; none when one can.
    /// </summary>
    public string? WhyNoAdd => HercGroups.WhyNoAdd(_source);

    /// <summary>
    /// Places a herc of a type at a tile, on a new group of its own unless one is
    /// joined.
    /// </summary>
    /// <param name="typeIndex">The herc type.</param>
    /// <param name="side">The side of a new group, unused when one is joined.</param>
    /// <param name="x">The tile's x.</param>
    /// <param name="y">The tile's y.</param>
    /// <param name="joinGroup">A group to join instead of a new one; none for a new
    /// group of its own.</param>
    /// <returns>Why the herc could not be placed; none when it was.</returns>
    public string? Add(int typeIndex, MissionSide side, int x, int y, short? joinGroup = null)
    {
        // Checked before any fitting, so nothing is built for a mission that takes no hercs.
        var noAdd = WhyNoAdd;
        if (noAdd is not null)
        {
            return noAdd;
        }

        var configuration = _fitter.NewHercFit(typeIndex);
        // Reached when the fitter gives no fit; the message then depends on whether the index is a
        // cybrid type.
        if (configuration is not var (weap, agencies))
        {
            return HercGroups.IsCybrid(typeIndex)
                ? $"There is no HERC type {typeIndex}."
                : $"The install has no stock fit for chassis {typeIndex}.";
        }

        var source = _source;
        var herc = HercGroups.Machine((short)typeIndex, weap, agencies);
        // Stays -1 until the edit runs. The closure handed to Commit reads this local after the
        // scene sync has run the edit, so it sees the id the edit wrote.
        var mech = (short)-1;
        if (joinGroup is { } joined)
        {
            // A group that cannot be joined is refused before any edit runs.
            var noJoin = WhyNotJoin(joined);
            if (noJoin is not null)
            {
                return noJoin;
            }

            return Commit(typeIndex, () => HercGroups.Join(source, joined, herc, out mech), () => mech);
        }

        return Commit(typeIndex, () => HercGroups.Create(source, herc, (short)side, x, y, out mech, out _), () => mech);
    }

    /// <summary>
    /// Why a herc cannot join a mission group, by its id; none when one can.
    /// </summary>
    public string? WhyNotJoin(short group)
        => _index.Group(group) is null ? "Not found." : HercGroups.WhyNoJoin(_source, group);

    /// <summary>
    /// Why the last requested slot-filling failed; none when it went through.
    /// </summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// Why a slot of a group cannot be filled; none when it can.
    /// </summary>
    /// <param name="group">The group whose slot is asked for.</param>
    /// <param name="slot">The slot within it.</param>
    public string? WhyNotFillSlot(short group, int slot)
        => WhyNoAdd ?? (_index.Group(group) is null ? "Not found." : HercGroups.WhyNoJoinSlot(_source, group, slot));

    /// <summary>
    /// Asks for a slot to be filled with a herc of a type; the filling is done by the
    /// next <see cref="RunRequest"/>, which sets <see cref="Failure"/>.
    /// </summary>
    /// <param name="group">The group whose slot it is.</param>
    /// <param name="slot">The slot within it.</param>
    /// <param name="typeIndex">The herc's type.</param>
    public void RequestJoin(short group, int slot, int typeIndex)
    {
        // Only the latest request is kept. One made before the next RunRequest replaces the
        // earlier one.
        _requested = () => JoinSlot(typeIndex, group, slot);
    }

    /// <summary>
    /// Does the asked slot-filling, if any, keeping why it failed.
    /// </summary>
    public void RunRequest()
    {
        if (_requested is { } request)
        {
            // Cleared before running, so a request runs once even when it throws. In that case
            // Failure keeps its earlier value.
            _requested = null;
            // Null after a filling that went through, which clears an earlier failure.
            Failure = request();
        }
    }

    /// <summary>
    /// Fills a slot of a group with a new herc of a type.
    /// </summary>
    /// <param name="typeIndex">The herc's type.</param>
    /// <param name="group">The group whose slot it is.</param>
    /// <param name="slot">The slot within it.</param>
    /// <returns>Why it could not be filled; none when it was.</returns>
    private string? JoinSlot(int typeIndex, short group, int slot)
    {
        // Checked again when the request runs, against the mission as it is then rather than when
        // the slot was asked for.
        var noSlot = WhyNotFillSlot(group, slot);
        if (noSlot is not null)
        {
            return noSlot;
        }

        var configuration = _fitter.NewHercFit(typeIndex);
        if (configuration is not var (weap, agencies))
        {
            return HercGroups.IsCybrid(typeIndex)
                ? $"There is no HERC type {typeIndex}."
                : $"The install has no stock fit for chassis {typeIndex}.";
        }

        var source = _source;
        var herc = HercGroups.Machine((short)typeIndex, weap, agencies);
        var mech = (short)-1;
        // A herc that fills a slot leaves the selection as it was.
        return Commit(typeIndex, () => HercGroups.JoinSlot(source, group, slot, herc, out mech), () => mech, select: false);
    }

    /// <summary>
    /// Makes a herc of a type as it would stand, without a record, to be dragged over
    /// the map.
    /// </summary>
    /// <param name="typeIndex">The herc type.</param>
    /// <param name="side">The side it would be drawn on.</param>
    /// <returns>The ghost, or none once one cannot be made.</returns>
    public SceneObject Ghost(int typeIndex, MissionSide side)
    {
        if (_fitter.NewHercFit(typeIndex) is not var (weap, agencies))
        {
            return null;
        }

        // Made straight in the scene, outside the scene sync and the history, so nothing here is
        // recorded for undo.
        return _scene.CreateObject(new(MissionUnitKind.Herc, typeIndex, _names[typeIndex], -1, -1, Vec3i.Zero, 0, weap, agencies, false, -1, side, 0, false, null, null, -1, -1, 100, OutOfActionReport.None, null, null));
    }

    /// <summary>
    /// Runs a placement through the scene sync, takes it back when the new herc did not
    /// reach the scene, and otherwise records it for undo.
    /// </summary>
    /// <param name="typeIndex">The herc's type.</param>
    /// <param name="add">The edit that adds the herc.</param>
    /// <param name="mech">The new herc's id, once the edit has run.</param>
    /// <param name="select">Whether the new herc is selected, off for a herc that filled
    /// a slot.</param>
    private string? Commit(int typeIndex, Func<MsnEdit> add, Func<short> mech, bool select = true)
    {
        MsnEdit edit;
        try
        {
            // Only InvalidOperationException becomes a message; any other exception reaches the
            // caller with nothing recorded.
            edit = _sync.Run(add);
        }
        catch (InvalidOperationException error)
        {
            return error.Message;
        }

        var joined = mech();
        // The edit went through, but no object sits under that row and id. It is undone, and the
        // herc is neither recorded nor selected.
        if (_index.ObjectOf(new ObjectKey(MechRow, joined)) is null)
        {
            _sync.Undo(edit);
            return $"The install has no HERC type {typeIndex}.";
        }

        // Recorded only after the check, so the history never holds a placement that was taken
        // back.
        _history.Record(new RecordsEdit(_sync, edit));
        if (select)
        {
            // Keyed by the same row and id the scene check used.
            _selection.Current = new ObjectSelection(MechRow, joined);
        }

        return null;
    }

    /// <summary>
    /// The mission file, whose records a placement adds to.
    /// </summary>
    private readonly MissionDocument _source;

    /// <summary>
    /// The scene ghosts are made in.
    /// </summary>
    private readonly MissionScene _scene;

    /// <summary>
    /// Every object's record.
    /// </summary>
    private readonly MissionIndex _index;

    /// <summary>
    /// Where placements are recorded for undo.
    /// </summary>
    private readonly EditHistory _history;

    /// <summary>
    /// The documents and the scene, kept in step.
    /// </summary>
    private readonly SceneSync _sync;

    /// <summary>
    /// Where the selection lives.
    /// </summary>
    private readonly SelectionState _selection;

    /// <summary>
    /// Picks the loadout a placed herc is fitted with.
    /// </summary>
    private readonly MachineFitter _fitter;

    /// <summary>
    /// The unit type names, to name a ghost.
    /// </summary>
    private readonly UnitTypeNames _names;

    /// <summary>
    /// The slot-filling the next <see cref="RunRequest"/> does.
    /// </summary>
    private Func<string> _requested;
}
