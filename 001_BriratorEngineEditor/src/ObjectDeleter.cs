using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Scene;

namespace Brirator.Engine.Editor;

/// <summary>
/// Deletes a placed object's mission record through <see cref="RosterDeletion"/>. The
/// player's squad is never removed; <see cref="BlockersOf"/> says so before the command is
/// offered, and <see cref="Delete"/> re-checks.
/// </summary>
internal sealed class ObjectDeleter
{
    /// <summary>The fixed Objectives-table row number.</summary>
    private const int ObjectiveRow = 17;

    private readonly MissionDocument _source;
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;

    /// <summary>The object a deletion was requested for, held until the frame runs it.</summary>
    private SceneObject? _requested;

    /// <param name="source">The open mission.</param>
    /// <param name="index">The open mission's facts.</param>
    /// <param name="history">The edit stack the committed deletion is pushed onto.</param>
    /// <param name="sync">The in-game merge seam.</param>
    public ObjectDeleter(MissionDocument source, MissionIndex index, EditHistory history,
        SceneSync sync)
    {
        (_source, _index, _history, _sync) = (source, index, history, sync);
    }

    /// <summary>
    /// What keeps <paramref name="placed"/> from being deleted; the delete command is
    /// disabled while anything blocks it.
    /// </summary>
    public DeleteBlockers BlockersOf(SceneObject placed)
    {
        // An object the index has no planned record for cannot be deleted, so it gets a fixed
        // reason rather than a list of references.
        if (_index.Planned(placed) is not { } planned)
            return DeleteBlockers.Because("not found.");

        // A squadmate is never deleted row-wise, only removed through its squad.
        if (planned.Squad)
            return DeleteBlockers.Because(
                "Squadmates are added and removed in the Player's squad view.");

        // Copied to a local so the lambdas below use the same mission as the check.
        MissionDocument source = _source;
        // The check needs both the row and the GUID to find the record.
        var check = RosterDeletion.Check(source, planned.Key.Row, planned.Key.Guid);
        if (check.InSquad)
            return DeleteBlockers.Because(
                "it is in the player's squad, whose machines a practice load builds from its "
                + "records.");

        // GUIDs only (wild -1 excluded).
        List<short> firedActions = check.FiredActions
            .Select(action => source.RecordAt(action)?.GUID ?? -1)
            .Where(guid => guid != -1).Distinct().ToList();

        // Each emptied group's namers, resolved the same way as the criteria namers.
        List<(short Group, DeleteNamers Namers)> degradingGroups = check.EmptiedGroups
            .Select(group => (Group: group.Item1, Namers: Resolve(source, group.Item2)))
            .ToList();

        // A null first argument means no fixed reason. Any namer, fired action or emptied group
        // still blocks the deletion.
        return new DeleteBlockers(null, Resolve(source, check.Namers), firedActions,
            degradingGroups);
    }

    /// <summary>Holds a deletion for the frame to run; a second call replaces the first.</summary>
    public void Request(SceneObject placed) => _requested = placed;

    /// <summary>Takes the held object, leaving nothing for a repeated take.</summary>
    public SceneObject? TakeRequest()
    {
        // Clearing the field after taking it means a held deletion runs at most once per request.
        SceneObject? taken = _requested;
        _requested = null;
        return taken;
    }

    /// <summary>
    /// Deletes <paramref name="placed"/> and records the edit as undoable, returning
    /// <c>null</c> on success or the failure's own words otherwise. This re-checks
    /// <see cref="BlockersOf"/> first.
    /// </summary>
    public string? Delete(SceneObject placed)
    {
        // The mission may have changed since the command was offered, so the blockers are checked
        // again when the deletion runs.
        DeleteBlockers blockers = BlockersOf(placed);
        if (!blockers.None)
            return blockers.Fixed ?? "the mission references or needs it; its Properties view "
                + "says what.";

        MissionDocument source = _source;
        (int row, short guid) = _index.KeyOf(placed)!.Value;
        MsnEdit edit;
        try
        {
            // On failure nothing is recorded and the history stays unchanged.
            edit = _sync.Run(() => RosterDeletion.Delete(source, row, guid));
        }
        catch (InvalidOperationException failure)
        {
            return failure.Message;
        }

        // Only a deletion that completed becomes an undo step.
        _history.Record(new RecordsEdit(_sync, edit));
        return null;
    }

    /// <summary>
    /// Resolves what <see cref="MsnNamers"/> name into UI-shaped data: objective numbers
    /// deduplicated, actions resolved to their GUIDs, orders resolved to the slots of the
    /// groups they name (deduplicated), and the count of wild-GUID occurrences.
    /// </summary>
    /// <param name="source">The mission the namers came from.</param>
    /// <param name="namers">The occurrence facts to resolve.</param>
    public DeleteNamers Resolve(MissionDocument source, MsnNamers namers)
    {
        // Wild GUIDs resolve to no action and no slot: they are counted, never named.
        List<int> objectives = namers.Objectives
            .Where(record => record.Row == ObjectiveRow).Select(record => record.Index)
            .Distinct().ToList();
        // This counts every wild-GUID occurrence across both the actions and the orders, without
        // deduplication. For example, two wild actions and one wild order give 3.
        int options = 0;
        List<short> IndicesOf(IEnumerable<MsnRecordId> records)
        {
            var indices = new List<short>();
            foreach (MsnRecordId id in records)
            {
                // A record id that no longer resolves is skipped, neither counted nor named.
                MapObject? record = source.RecordAt(id);
                if (record is null)
                    continue;

                if (record.GUID == -1)
                    options++;
                else if (!indices.Contains(record.GUID))
                    indices.Add(record.GUID);
            }

            return indices;
        }

        List<short> actions = IndicesOf(namers.Actions);
        var orders = new List<EndsOrder>();
        // This counts the named groups for which the index returns no order slots.
        int knownGroups = 0;
        foreach (short group in IndicesOf(namers.Orders))
        {
            IReadOnlyList<EndsOrder> slots = _index.OrderSlots(group);
            if (slots.Count == 0)
                knownGroups++;
            // ToList fixes the filter before anything is added. Slots are therefore deduplicated
            // only against those gathered from earlier groups.
            orders.AddRange(slots.Where(slot => !orders.Contains(slot)).ToList());
        }

        return new DeleteNamers(objectives, actions, orders, options, knownGroups);
    }
}
