using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Objective editing (<c>ObjectiveEditing</c> and the shared text view) as the editor's
/// commands: each request runs on the main thread, merges into the open mission through
/// <see cref="SceneSync"/>, and records exactly one mission-records undo step
/// (<see cref="RecordsEdit"/>).
/// </summary>
internal sealed class ObjectiveEditor
{
    /// <summary>The Mech table's fixed row number.</summary>
    private const int MechRow = 12;

    /// <summary>The Bases table's fixed row number.</summary>
    private const int BaseRow = 14;

    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;

    /// <summary>A commit staged for the next frame's main thread.</summary>
    private Func<string?>? _requested;

    /// <param name="source">The open mission.</param>
    /// <param name="history">The edit stack the committed step is pushed onto.</param>
    /// <param name="sync">The in-game merge seam.</param>
    /// <param name="selection">The panel selection to move or clear on a commit.</param>
    public ObjectiveEditor(MissionDocument source, EditHistory history, SceneSync sync,
        SelectionState selection)
    {
        (_source, _history, _sync, _selection) = (source, history, sync, selection);
    }

    /// <summary>The mission being edited.</summary>
    public MissionDocument Source => _source;

    /// <summary>The last failed commit's own words, for the active panel to show.</summary>
    public string? Failure { get; private set; }

    /// <summary>Why <paramref name="record"/> is not editable, or <c>null</c> if it is.</summary>
    public string? WhyFixed(int record)
    {
        // An objective is editable only while one with this Index exists. A command staged before
        // its objective was deleted stops here.
        if (!_source.Layout.Objectives.Any(objective => objective.Index == record))
            return "That objective is not in the mission.";
        return null;
    }

    /// <summary>
    /// The objective subject <paramref name="selection"/> names, as a (kind, index) pair, or
    /// <c>null</c> when it names neither a group nor a structure of the Mech or Bases table.
    /// </summary>
    /// <remarks>
    /// A structure's selection carries its table row; rows 12 and 14 are the Mech and Bases
    /// tables, which are subject kinds 1 and 3. A group is kind 0. Any other structure is
    /// not offered as a subject.
    /// </remarks>
    public (short Kind, short Index)? SubjectOf(EditorSelection selection, out string? whyNot)
    {
        // This stays null whenever a subject is returned.
        whyNot = null;
        switch (selection)
        {
            case GroupSelection group:
                return (0, group.Guid);
            // The structure's table row decides the kind: the Mech row gives kind 1 and the Bases
            // row gives kind 3.
            case ObjectSelection { Row: MechRow } structure:
                return (1, structure.Guid);
            case ObjectSelection { Row: BaseRow } structure:
                return (3, structure.Guid);
            // This catches every other object row, so it must follow the two row cases.
            case ObjectSelection:
                whyNot = "A flyer is not offered as a subject: no retail objective asks about "
                    + "one.";
                return null;
            default:
                whyNot = "Select a group, a HERC or a structure to be its subject.";
                return null;
        }
    }

    /// <summary>The create command's enabled state: <c>null</c> enables, else the disable text.</summary>
    public string? WhyNoCreate(EditorSelection selection) =>
        SubjectOf(selection, out string? whyNot) is var (kind, index)
            ? ObjectiveEditing.WhyNoCreate(_source, kind, index)
            : whyNot;

    /// <summary>
    /// Stages the create command: a new objective for the selection's subject. The new
    /// objective is selected when it lands.
    /// </summary>
    public void RequestCreate(EditorSelection selection)
    {
        // A selection without a subject stages nothing, and any earlier staged request stays.
        if (SubjectOf(selection, out _) is not var (kind, subject))
            return;

        // Staging replaces any request not yet run, so only the latest command runs.
        _requested = () =>
        {
            // The create check runs again on the main thread, because the mission can change
            // between staging and running.
            string? why = WhyNoCreate(selection);
            if (why is not null)
                return why;

            // Create fills this through the out. The selector reads it only after the edit has
            // run, so it sees the new objective's index.
            int record = -1;
            return Commit(() => ObjectiveEditing.Create(_source, kind, subject, out record),
                () => record);
        };
    }

    /// <summary>The delete command's enabled state for the objective at <paramref name="record"/>.</summary>
    public string? WhyNoDelete(int record) =>
        WhyFixed(record) ?? ObjectiveEditing.WhyNoDelete(_source, record);

    /// <summary>Stages the delete command for the objective at <paramref name="record"/>.</summary>
    public void RequestDelete(int record) => _requested = () =>
    {
        string? why = WhyNoDelete(record);
        // The delete passes no selector, so the selection is cleared only if it was on the deleted
        // objective.
        return why ?? Commit(() => ObjectiveEditing.Delete(_source, record), deleted: record);
    };

    /// <summary>Stages the mandatory toggle.</summary>
    public void RequestRequired(int record, bool mandatory) =>
        Ask(record, () => ObjectiveEditing.SetRequired(_source, record, mandatory));

    /// <summary>Stages a condition code change.</summary>
    public void RequestCondition(int record, short code) =>
        Ask(record, () => ObjectiveEditing.SetCondition(_source, record, code));

    /// <summary>Stages a subject change to the given (kind, index) pair.</summary>
    public void RequestSubject(int record, short kind, short subject) =>
        Ask(record, () => ObjectiveEditing.SetSubject(_source, record, kind, subject));

    /// <summary>Stages a route change.</summary>
    public void RequestRoute(int record, short route) =>
        Ask(record, () => ObjectiveEditing.SetRoute(_source, record, route));

    /// <summary>The routes the objective at <paramref name="record"/> may be given.</summary>
    public IReadOnlyList<short> RouteChoices(int record) =>
        WhyFixed(record) is null ? ObjectiveEditing.RouteChoices(_source, record)
            : Array.Empty<short>();

    /// <summary>The pair append command's enabled state: <c>null</c> enables.</summary>
    public string? WhyNoAddPair(int record) =>
        WhyFixed(record) ?? ObjectiveEditing.WhyNoAddPair(_source, record);

    /// <summary>Stages the pair append command.</summary>
    public void RequestAddPair(int record) =>
        Ask(record, () => ObjectiveEditing.AddPair(_source, record));

    /// <summary>Stages one pair value's change.</summary>
    public void RequestPair(int record, int slot, short counter, short op) =>
        Ask(record, () => ObjectiveEditing.SetPair(_source, record, slot, counter, op));

    /// <summary>Stages a pair removal.</summary>
    public void RequestRemovePair(int record, int slot) =>
        Ask(record, () => ObjectiveEditing.RemovePair(_source, record, slot));

    /// <summary>A record's text lines, in id order.</summary>
    public IReadOnlyList<string> FailureLines(int record) => WhyFixed(record) is null
        ? MissionTextEditing.IdsOf(_source, TextOwner.Objective(record))
            .Select(id => MissionTextEditing.LineText(_source, id)).ToList()
        : Array.Empty<string>();

    /// <summary>Stages a text line's change.</summary>
    public void RequestText(int record, int line, string text) => Ask(record,
        () => MissionTextEditing.SetLine(_source, TextOwner.Objective(record), line, text));

    /// <summary>The give command's enabled state: <c>null</c> enables.</summary>
    public string? WhyNoGiveText(int record) =>
        WhyFixed(record) ?? ObjectiveEditing.WhyNoText(_source, record);

    /// <summary>Stages the give command.</summary>
    public void RequestGiveText(int record) =>
        Ask(record, () => ObjectiveEditing.GiveText(_source, record));

    /// <summary>Runs one staged commit. Called on the main thread by the Objectives panel.</summary>
    public void RunRequest()
    {
        Func<string?>? request = _requested;
        if (request is null)
            return;
        // The request is cleared before it runs, so it runs once even if it throws.
        _requested = null;
        // A successful commit returns null, which clears the previous failure.
        Failure = request();
    }

    /// <summary>
    /// Stages a commit on the objective at <paramref name="record"/>, which stays selected
    /// once the edit lands.
    /// </summary>
    private void Ask(int record, Func<MsnEdit> edit) => _requested = () =>
    {
        // The objective may have been deleted since staging, so it is checked again here.
        string? why = WhyFixed(record);
        return why ?? Commit(edit, () => record);
    };

    /// <summary>Merges and records one staged edit on the main thread.</summary>
    private string? Commit(Func<MsnEdit> edit, Func<int>? selected = null, int? deleted = null)
    {
        MsnEdit msnEdit;
        try
        {
            // Only these two exception types become a returned message. Any other exception
            // propagates out of RunRequest.
            msnEdit = _sync.Run(edit);
        }
        catch (Exception failure) when (failure is InvalidOperationException
            or ArgumentOutOfRangeException)
        {
            // A stale command (objective deleted) dies here, per operation.
            return failure.Message;
        }

        // Each successful commit pushes exactly one step, and a failed one pushes none.
        _history.Record(new RecordsEdit(_sync, msnEdit));
        // A created objective is the new selection; a delete clears the now-gone one.
        if (selected is not null)
            _selection.Current = new ObjectiveSelection(selected());
        else if (deleted is { } gone
            && _selection.Current is ObjectiveSelection { Record: var selectedRecord }
            && selectedRecord == gone)
            _selection.Current = null;
        // Null tells the panel the commit landed. A selector, when given, takes precedence over
        // the deleted-record check.
        return null;
    }
}
