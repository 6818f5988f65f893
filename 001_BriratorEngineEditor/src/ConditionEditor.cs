using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;
using ConditionSource = global::DorbeVia.Core.Data.File.Msn.MissionDocument;
using Conditions = global::DorbeVia.Core.Data.File.Msn.ConditionEditing;

namespace Brirator.Engine.Editor;

/// <summary>
/// The conditions tab's edits: a condition's parameters, its creation and deletion, and
/// everything that relies on it.
/// </summary>
/// <remarks>
/// Edits are requested during a frame and applied between frames through <see cref="SceneSync"/>,
/// each recorded as one undo entry.
/// </remarks>
internal sealed class ConditionEditor
{
    private const int ConditionsRow = 1;
    private const int TextSetsRow = 4;
    private const int RoutesRow = 8;
    private const int AreasRow = 9;
    private const int TriggersRow = 10;
    private const int CountdownsRow = 11;
    private const int OrdersRow = 15;
    private const int GroupsRow = 16;
    private const int ObjectivesRow = 17;

    private readonly ConditionSource _source;
    private readonly MissionIndex _index;
    private readonly MissionNames _names;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;
    private readonly ObjectDeleter _deleter;
    /// <summary>
    /// The one pending edit. A second request in the same frame replaces the first, so only the
    /// last request of a frame is applied.
    /// </summary>
    private Func<string?>? _requested;

    /// <summary>Creates the editor.</summary>
    public ConditionEditor(
        ConditionSource source,
        MissionIndex index,
        MissionNames names,
        EditHistory history,
        SceneSync sync,
        SelectionState selection,
        ObjectDeleter deleter)
    {
        _source = source;
        _index = index;
        _names = names;
        _history = history;
        _sync = sync;
        _selection = selection;
        _deleter = deleter;
    }

    /// <summary>The mission every condition is read and changed on.</summary>
    public ConditionSource Source => _source;

    /// <summary>The mission's conditions.</summary>
    public IReadOnlyList<MissionCondition14> Listed => Conditions.Records(_source);

    /// <summary>
    /// The rule a request could not keep, until the next request. Null while there is none.
    /// </summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// The rule keeping <paramref name="guid"/> fixed, or null when it is editable.
    /// </summary>
    public string? WhyFixed(short guid) => Conditions.WhyFixed(_source, guid);

    /// <summary>
    /// Asks for a new range over the draw <paramref name="draw"/>.
    /// </summary>
    /// <remarks>Applied at <see cref="RunRequest"/>.</remarks>
    public void RequestCreateRange(short draw) => Create((DorbeVia.Core.Data.File.Msn.MissionDocument source, out short guid) =>
            DorbeVia.Core.Data.File.Msn.ConditionEditing.CreateRange(source, draw, out guid));

    /// <summary>Asks for <paramref name="guid"/>'s flag to be <paramref name="flag"/>. Applied at <see cref="RunRequest"/>.</summary>
    public void RequestFlag(short guid, short flag) => Ask(guid, source => Conditions.SetFlag(source, guid, flag));

    /// <summary>
    /// Asks for <paramref name="guid"/>'s test to be <paramref name="op"/>. Applied at
    /// <see cref="RunRequest"/>.
    /// </summary>
    public void RequestOperator(short guid, short op) => Ask(guid, source => Conditions.SetOperator(source, guid, op));

    /// <summary>
    /// Asks for <paramref name="guid"/>'s flag value to be <paramref name="value"/>. Applied at
    /// <see cref="RunRequest"/>.
    /// </summary>
    public void RequestValue(short guid, short value) => Ask(guid, source => Conditions.SetValue(source, guid, value));

    /// <summary>
    /// Asks for the number <paramref name="guid"/> draws up to be <paramref name="bound"/>.
    /// Applied at <see cref="RunRequest"/>.
    /// </summary>
    public void RequestBound(short guid, short bound) => Ask(guid, source => Conditions.SetBound(source, guid, bound));

    /// <summary>
    /// Asks for the range <paramref name="guid"/> holds for to be <paramref name="low"/> through
    /// <paramref name="high"/>. Applied at <see cref="RunRequest"/>.
    /// </summary>
    public void RequestEnds(short guid, short low, short high) => Ask(guid, source => Conditions.SetEnds(source, guid, low, high));

    /// <summary>
    /// Asks for <paramref name="guid"/> to hold for as long as
    /// <paramref name="required"/> holds. Applied at <see cref="RunRequest"/>.
    /// </summary>
    public void RequestRequirement(short guid, short required) => Ask(guid, source => Conditions.SetRequirement(source, guid, required));

    /// <summary>Asks for <paramref name="guid"/> to be deleted. Applied at <see cref="RunRequest"/>.</summary>
    public void RequestDelete(short guid) => Ask(guid, source => Conditions.Delete(source, guid));

    /// <summary>Applies the requests made during the frame. Called between frames.</summary>
    public void RunRequest()
    {
        if (_requested is { } requested)
        {
            // Cleared before running, so a request that throws is not run again next frame.
            // Failure takes the result, so an applied request clears the previous rule.
            _requested = null;
            Failure = requested();
        }
    }

    /// <summary>Everything that relies on <paramref name="guid"/> holding.</summary>
    public ConditionUses UsesOf(short guid)
    {
        ConditionSource source = _source;
        ConditionNamers namers = Conditions.Namers(source, guid);
        Dictionary<int, int> unseen = [];
        List<ConditionUse> uses = [];
        List<MsnRecordId> orders = [];
        int fixedTemplates = 0;
        foreach (MsnRecordId record in namers.Records)
        {
            // A record without a GUID is a template of a random table, counted rather than listed.
            if (record.Row is >= 6 and <= 16
                && source.RecordAt(record) is { GUID: -1 })
            {
                fixedTemplates++;
                continue;
            }

            switch (record.Row)
            {
                case ConditionsRow:
                {
                    // The record's index points into the conditions list, so the GUID to link is
                    // read from there.
                    short listed = Conditions.Records(source)[record.Index].GUID;
                    uses.Add(new("Condition " + listed, new ConditionSelection(listed)));
                    continue;
                }
                // Only the mission's own text package gets a line here. Every other text set falls
                // through to the tally below.
                case TextSetsRow when record.Index == MissionTextEditing.PackageRecord(source):
                    uses.Add(new("The mission's objective, briefing and intelligence lines (Mission Settings > General)", null));
                    continue;
            }

            // Rows without a view are counted per row and named once each after the loop.
            void Tally(int row) => unseen[row] = unseen.GetValueOrDefault(row) + 1;
            switch (record.Row)
            {
                case 2 or 3 or TextSetsRow or 5 or 6 or 7:
                    Tally(record.Row);
                    continue;
                case OrdersRow:
                    // Orders are not named here. They go to the deleter together after the loop.
                    orders.Add(record);
                    continue;
            }

            // Rows 12 to 14 hold world objects. One that cannot be read falls through to
            // Selectable, which has no view for these rows and drops it.
            if (record.Row is >= 12 and <= 14 && source.RecordAt(record) is { } @object)
            {
                uses.Add(Object(record.Row, @object.GUID));
                continue;
            }

            if (Selectable(source, record) is { } use)
            {
                uses.Add(use);
            }
        }

        // Sorted by row so the list keeps the same order every frame.
        foreach (int row in unseen.Keys.Order())
        {
            uses.Add(NoView(row, unseen[row]));
        }

        // Orders are resolved by the deleter and named by the group that runs them.
        DeleteNamers check = _deleter.Resolve(source, new([], [], orders));
        foreach (EndsOrder order in check.Orders)
        {
            RecordName name = _names.GroupBrief(order.Group);
            // Slot is zero-based, so slot 0 reads as the first order.
            uses.Add(new(MissionText.Ordinal(order.Slot + 1) + " order of " + name.Full, new GroupSelection(order.Group)));
        }

        if (check.Templates > 0)
        {
            uses.Add(new(check.Templates == 1 ? "1 template of a random table" : $"{check.Templates} templates of random tables", null));
        }

        if (check.UnrunOrders > 0)
        {
            uses.Add(new(check.UnrunOrders == 1 ? "1 order no group runs" : $"{check.UnrunOrders} orders no group runs", null));
        }

        // Each line is listed once by its GUID, however many text records name it.
        MissionStringFile.StringEntry[] strings = source.Text?.Strings ?? [];
        foreach (short line in namers.Text.Select(record => strings[record].Guid).Distinct())
        {
            uses.Add(new("Text line " + line, null));
        }

        // The same record can be reached by more than one path, so uses with the same label and
        // target collapse to one. Fixed templates are counted apart.
        return new(uses.DistinctBy(use => (use.Label, use.Target)).ToList(), fixedTemplates);
    }

    /// <summary>A use in a section no view shows, named once with how many refer to it.</summary>
    private static ConditionUse NoView(int row, int count)
    {
        // Only rows tallied in UsesOf reach here, so the default arm is row 7 with a count above
        // one.
        string what = row switch
        {
            2 => count == 1 ? "Mission settings, such as the zone" : $"{count} sets of mission settings, such as the zone",
            3 => count == 1 ? "A briefing or debrief movie" : $"{count} briefing or debrief movies",
            TextSetsRow => count == 1 ? "Another version of the mission's lines and briefing movie" : $"{count} other versions of the mission's lines and briefing movie",
            5 => count == 1 ? "The debrief: its lines and movie" : $"{count} versions of the debrief: lines and movie",
            6 => count == 1 ? "A position" : $"{count} positions",
            7 when count == 1 => "A heading",
            _ => $"{count} headings"
        };
        return new(what + " (not shown in the editor)", null);
    }

    /// <summary>The one view of a condition-holding record, or null when it has none.</summary>
    private ConditionUse? Selectable(ConditionSource source, MsnRecordId record)
    {
        if (record.Row == ObjectivesRow)
        {
            // Objectives are named and selected by their index, not by a GUID.
            RecordName objective = _names.Objective(record.Index);
            return new(objective.Full, new ObjectiveSelection(record.Index));
        }

        if (record.Row is not (RoutesRow or AreasRow or TriggersRow
                or CountdownsRow or GroupsRow))
        {
            return null;
        }

        if (source.RecordAt(record) is not { } @object)
        {
            return null;
        }

        short guid = @object.GUID;
        // Only GroupsRow is left for the default arm after the row check above.
        return record.Row switch
        {
            RoutesRow => new(_names.Route(guid).Full, new RouteSelection(guid)),
            AreasRow => new(_names.Area(guid).Full, new AreaSelection(guid)),
            TriggersRow => new(_names.Trigger(guid).Full, new ActionSelection(guid)),
            CountdownsRow => new(_names.Countdown(guid).Full, new TimerSelection(guid)),
            _ => new(_names.GroupBrief(guid).Full, new GroupSelection(guid))
        };
    }

    /// <summary>The use of a world object under its kind, with a link when that object has a view.</summary>
    private ConditionUse Object(int row, short guid)
    {
        ObjectKey key = new(row, guid);
        // Linked only when the index has the object. Otherwise the use is listed as plain text.
        EditorSelection? selection = _index.ObjectOf(key) is null ? null : new ObjectSelection(row, guid);
        return new(_names.Object(key).Full, selection);
    }

    /// <remarks>The created condition is selected once it is applied.</remarks>
    private void Create(Creating create) => _requested = () =>
    {
        // Starts at -1 and is read through a delegate only after the edit has run, so Commit sees
        // the GUID that create wrote.
        short created = -1;
        return Commit(() => create(_source, out created), () => created);
    };

    /// <remarks>Refused with the rule when <paramref name="guid"/> is fixed.</remarks>
    private void Ask(short guid, Func<ConditionSource, MsnEdit> edit) => _requested = () =>
        WhyFixed(guid) ?? Commit(() => edit(_source), () => guid);

    /// <summary>
    /// Returns the error text for the two exception types it expects, or null on success.
    /// </summary>
    private string? Commit(Func<MsnEdit> edit, Func<short> selected)
    {
        MsnEdit made;
        try
        {
            // Only these two exception types become the shown rule, and any other propagates.
            // Nothing is recorded in history when the edit throws.
            made = _sync.Run(edit);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
        {
            return ex.Message;
        }

        _history.Record(new RecordsEdit(_sync, made));
        short guid = selected();
        // A deleted or unset condition leaves nothing selected rather than a selection of a record
        // that no longer exists.
        _selection.Current = guid != -1 && Conditions.IndexOf(_source, guid) is not null
            ? new ConditionSelection(guid) : null;
        return null;
    }

    /// <summary>Adds a condition and says what it is, for <see cref="RequestCreateRange"/>.</summary>
    private delegate MsnEdit Creating(ConditionSource source, out short guid);
}
