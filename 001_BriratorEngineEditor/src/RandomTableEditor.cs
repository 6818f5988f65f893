/*
 * RandomTableEditor keeps a single pending request rather than editing at once. Each Request
 * method stores a closure that checks a reason against the current Source when run. If no reason
 * is returned, the closure applies the edit through SceneSync, records the returned undo in
 * EditHistory, and may update the selection. RunRequest takes and clears that closure, then stores
 * its result in Failure, so only the latest request made before RunRequest has any effect.
 */
using System;
using System.Collections.Generic;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Scene;

namespace Brirator.Engine.Editor;

/// <summary>
/// Queues edits for <see cref="RandomTableEditing"/>, run only between frames.
/// </summary>
internal sealed class RandomTableEditor
{
    private readonly MissionIndex _index;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;
    /// <summary>
    /// Only the newest request is kept; a later Request call overwrites an earlier one that has not
    /// yet run.
    /// </summary>
    private Func<string?>? _requested;

    public RandomTableEditor(MissionDocument source, MissionIndex index, EditHistory history,
        SceneSync sync, SelectionState selection)
    {
        Source = source;
        _index = index;
        _history = history;
        _sync = sync;
        _selection = selection;
    }

    public MissionDocument Source { get; }

    /// <summary>Why the last request did nothing; <c>null</c> when it did.</summary>
    public string? Failure { get; private set; }

    /// <summary>The row and record a placed object edits as, <c>null</c> when there is none or it is a squad.</summary>
    public (int Row, short Guid)? RecordOf(SceneObject placed)
    {
        PlannedObject? planned = _index.Planned(placed);
        // Yields null both when the index has no planned object for the placement and when that
        // object is a squad.
        return planned is { Squad: false }
            ? (planned.Key.Row, planned.Key.Guid)
            : null;
    }

    public string? WhyNoTables(int row, short guid)
    {
        return RandomTableEditing.WhyNoTables(Source, row, guid);
    }

    public void RequestCreate(int row, short guid)
    {
        // The created table number from CreateTable is discarded, and no selection argument is
        // passed, so the selection stays as it was.
        Ask(() => WhyNoTables(row, guid),
            source => RandomTableEditing.CreateTable(source, row, guid, out _));
    }

    public void RequestTable(int row, short guid, short table)
    {
        Ask(() => RandomTableEditing.WhyNoTable(Source, row, guid, table),
            source => RandomTableEditing.SetTable(source, row, guid, table));
    }

    public void RequestFixed(int row, short guid, short range)
    {
        Ask(() => RandomTableEditing.WhyNoFixed(Source, row, guid, range),
            source => RandomTableEditing.SetFixed(source, row, guid, range));
    }

    public void RequestAdd(short table, short copyOf, bool selectTable = true, Action<short>? added = null)
    {
        Ask(() => RandomTableEditing.WhyNoAdd(Source, table),
            source =>
            {
                MsnEdit edit = RandomTableEditing.AddOption(source, table, copyOf, out short range);
                // The callback runs inside the SceneSync run, after AddOption has produced the new
                // range but before the undo is recorded.
                added?.Invoke(range);
                return edit;
            },
            selectTable ? table : null);
    }

    public void RequestRemove(short table, short range, bool selectTable = true)
        => Ask(() => RandomTableEditing.WhyNoRemove(Source, table, range),
            source => RandomTableEditing.RemoveOption(source, table, range),
            selectTable ? table : null);

    public void RequestChances(short table, IReadOnlyList<decimal> percents, bool selectTable = true)
        => Ask(() => RandomTableEditing.WhyNoChances(Source, table, percents),
            source => RandomTableEditing.SetChances(source, table, percents),
            selectTable ? table : null);

    public void RequestDelete(short table)
        => Ask(() => RandomTableEditing.WhyNoDelete(Source, table),
            source => RandomTableEditing.DeleteTable(source, table), select: -1);

    /// <summary>Run what was asked for last; called between frames.</summary>
    public void RunRequest()
    {
        Func<string?>? request = _requested;
        if (request is null)
        {
            return;
        }

        // The slot is cleared before the request runs, so a request runs once even if it throws an
        // exception that Ask does not catch.
        _requested = null;
        Failure = request();
    }

    private void Ask(Func<string?> why, Func<MissionDocument, MsnEdit?> edit, short? select = null)
    {
        _requested = () =>
        {
            // The reason is computed when RunRequest runs, not when the request was made, so it
            // sees the document as it stands between frames.
            string? because = why();
            if (because is not null)
            {
                return because;
            }

            MsnEdit? undo;
            try
            {
                undo = _sync.Run(() => edit(Source));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
            {
                return ex.Message;
            }

            // History is recorded only after the edit returned without a caught exception.
            _history.Record(new RecordsEdit(_sync, undo));
            if (select is not null)
            {
                // A null select leaves the selection untouched. Otherwise the selection becomes
                // that table only if it is still a table after the edit, and is cleared in every
                // other case, including the -1 that RequestDelete passes.
                _selection.Current = select.Value != -1 && RandomTableEditing.IsTable(Source, select.Value)
                    ? new ConditionSelection(select.Value)
                    : null;
            }

            return null;
        };
    }
}
