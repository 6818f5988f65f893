using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A timer and the actions it fires, and the edits that create, extend and
/// remove them.
/// </summary>
public static class DelayedActions
{
    /// <summary>The rows a timer’s actions read their objects from: areas, actions, timers and orders.</summary>
    private const int AreaRow = 9, ActionRow = 10, TimerRow = 11, OrderRow = 15;

    /// <summary>The row of groups.</summary>
    private const int GroupRow = 16;

    /// <summary>
    /// The action timer <paramref name="timer"/> names as its own, or
    /// <c>-1</c> when it names none, names more than one, names it as its
    /// primary action, or the action has an area or is named by another object
    /// or another timer.
    /// </summary>
    public static short Of(MissionDocument document, short timer)
    {
        if (document.Layout.Entry(TimerRow, timer) is null) return MissionTextEditing.None;

        // Several timer records may share this GUID, and all of them count.
        var records = (document.Mission.ActionTimers ?? System.Array.Empty<ActionTimer30>())
            .Where(record => record.GUID == timer)
            .ToList();

        // Every action the timer's records name that exists.
        List<short>? candidates = [.. records.SelectMany(record => record.SequenceRefs)
            .Where(action => action != MissionTextEditing.None && document.Layout.Entry(ActionRow, action) is not null)
            .Distinct()];
        // Exactly one distinct existing action must be named across the records. For example,
        // records naming actions 5 and 7 give None, as does an action any record uses as its
        // primary action.
        if (candidates is null || candidates.Count != 1 || records.Any(record => record.PrimaryActionRef == candidates[0])) return MissionTextEditing.None;
        short own = candidates[0];

        // Despite its name, this is true when some record of the action names an existing area in
        // one of its first four area slots, and that disqualifies the action.
        bool itsOwnActionHasNoArea = (document.Mission.Actions ?? System.Array.Empty<MissionAction82>())
            .Where(record => record.GUID == own)
            .Any(record => record.AreaRefs.Take(4).Any(area => area != MissionTextEditing.None && document.Layout.Entry(AreaRow, area) is not null));
        var namers = ActionEditing.Namers(document, own);
        // Any object naming the action, or a timer with a different GUID naming it in its
        // sequence, disqualifies it. Records of this timer itself do not.
        bool answersForAnother = namers.Objects.Count > 0 || namers.Timers
            .Select(id => (ActionTimer30)document.RecordAt(id))
            .Any(record => record.GUID != timer && record.SequenceRefs.Contains(own));

        return itsOwnActionHasNoArea || answersForAnother ? MissionTextEditing.None : own;
    }

    /// <summary>
    /// Creates a timer started by <paramref name="start"/>, with a new action of its own, as one undo step.
    /// </summary>
    public static MsnEdit Create(MissionDocument document, short start, out short timer, out short action)
    {
        // The start action is checked before the change opens, so a failure leaves no undo step.
        ActionWiring.CheckAction(document, start);
        short createdTimer = MissionTextEditing.None, createdAction = MissionTextEditing.None;
        var edit = document.Change(() =>
        {
            // Its action first, so that the timer can name it.
            document.Append(ActionRow, ActionEditing.NewRecord(MissionTextEditing.None), out createdAction);
            var record = TimerEditing.NewRecord(start);
            // Sequence slot 0 names the new action, which is what makes it the timer's own under
            // Of.
            record.SequenceRefs[0] = createdAction;
            document.Append(TimerRow, record, out createdTimer);
        });
        // Lambdas cannot assign out parameters, so the GUIDs are copied out after the change.
        timer = createdTimer;
        action = createdAction;
        return edit;
    }

    /// <summary>
    /// Fires a new action from <paramref name="timer"/>, as one undo step.
    /// </summary>
    public static MsnEdit AddNew(MissionDocument document, short timer, out short action)
    {
        // The slot is found before the change opens, so a failure there appends nothing.
        int slot = TimerEditing.NextFiredSlot(document, timer, MissionTextEditing.None);
        short created = MissionTextEditing.None;
        var edit = document.Change(() =>
        {
            document.Append(ActionRow, ActionEditing.NewRecord(MissionTextEditing.None), out created);

            // The timer's next fired slot names the new action.
            document.SetField(MsnField.TimerFired(slot), timer, created);
        });
        action = created;
        return edit;
    }

    /// <summary>
    /// Everything removing <paramref name="timer"/> would take: the timers it
    /// cascades into, their own actions, the groups and orders naming those
    /// actions, and a refusal when the removal cannot be made.
    /// </summary>
    public static TimerRemoval Removal(MissionDocument document, short timer)
    {
        // Fails on a timer whose fields cannot be read.
        TimerEditing.Fields(document, timer);

        var timers = new List<short>();
        var actions = new List<short>();
        var groups = new List<short>();
        var orders = new List<short>();
        string? refusal = null;
        // The start action is never taken as an own action, so the cascade stops there.
        short first = TimerEditing.Start(document, timer);
        void Visit(short visited)
        {
            // A timer reachable twice is visited once.
            if (timers.Contains(visited)) return;
            // A timer without an own action is still listed and deleted.
            timers.Add(visited);
            short own = Of(document, visited);
            if (own == MissionTextEditing.None || own == first || actions.Contains(own)) return;
            actions.Add(own);
            var names = ActionEditing.Namers(document, own);

            // Then what the action would cascade into.
            var next = new List<short>();
            foreach (var id in names.Groups.Concat(names.Orders).Concat(names.Timers))
                switch (document.RecordAt(id))
                {
                    // A map object with no GUID is a random-table template. Only the first refusal
                    // reason is kept.
                    case MapObject { GUID: MissionTextEditing.None }:
                        refusal ??= "A template of a random table references a trigger this would delete.";
                        break;
                    case MapObject { GUID: { } group } when id.Row == GroupRow:
                        groups.Add(group);
                        break;
                    case MapObject { GUID: { } order } when id.Row == OrderRow:
                        // The order is listed even when it raises a refusal.
                        if (GroupOrders.SlotsNaming(document, order) == 0)
                            refusal ??= "An order no group runs references a trigger this would delete.";
                        orders.Add(order);
                        break;
                    // A timer whose primary action is this one is removed with it.
                    case var record when ((ActionTimer30)record).PrimaryActionRef == own:
                        next.Add(record.GUID);
                        break;
                }
            foreach (short cascaded in next.Distinct()) Visit(cascaded);
        }
        Visit(timer);
        // Timers and actions are unique already, since Visit guards both. Groups and orders are
        // de-duplicated here.
        return new TimerRemoval(timers, actions, groups.Distinct().ToList(), orders.Distinct().ToList(), refusal);
    }

    /// <summary>
    /// Removes <paramref name="timer"/> with <see cref="Removal"/>’s record set, as one undo step.
    /// </summary>
    public static MsnEdit Remove(MissionDocument document, short timer)
    {
        // The removal is planned outside the change, so a refusal throws before any undo step
        // exists.
        var removal = Removal(document, timer);

        if (removal.Refusal is { } refusal)
            throw new InvalidOperationException(refusal);

        return document.Change(() =>
        {
            foreach (short cascaded in removal.Timers) document.Remove(TimerRow, cascaded);
            foreach (short group in removal.Groups) document.SetField(MsnField.GroupDeployment, group, MissionTextEditing.None);
            foreach (short order in removal.Orders) document.SetField(MsnField.OrderAction, order, MissionTextEditing.None);
            // Actions go last, after the timers have been removed and the group and order fields
            // naming them cleared.
            foreach (short action in removal.Actions) ActionEditing.RemoveRecords(document, action);
        });
    }
}

/// <summary>
/// Everything one removal would take: the timers cascaded into, the actions those
/// fire, the groups and orders naming those actions, and the refusal that stops
/// the removal, if any.
/// </summary>
/// <param name="Timers">The timers deleted, this one first.</param>
/// <param name="Actions">The actions removed, this one's own first.</param>
/// <param name="Groups">The groups whose deployment field is cleared.</param>
/// <param name="Orders">The orders whose action field is cleared.</param>
/// <param name="Refusal">Why the removal cannot be made, or null.</param>
public sealed record TimerRemoval(
    IReadOnlyList<short> Timers, 
    IReadOnlyList<short> Actions, 
    IReadOnlyList<short> Groups, 
    IReadOnlyList<short> Orders, 
    string? Refusal);
