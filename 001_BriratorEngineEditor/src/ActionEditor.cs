using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;

namespace Brirator.Engine.Editor;

// The actions panel, and every member of the group, offers its verb, target,
// areas and pairs as a two-part choice: the type first, then the values that
// type reads. Pressing a value queues a typed request; RunRequest runs it
// after the gate has closed, each edit as one undo entry.
internal sealed class ActionEditor
{
    /// <summary>
    /// Layout row that actions are looked up in; WhyFixed treats a missing entry in this row as a
    /// trigger not in the mission.
    /// </summary>
    const int ActionRow = 10;

    private readonly MissionDocument _source;
    private readonly EditHistory _history;
    private readonly SceneSync _sync;
    private readonly SelectionState _selection;

    /// <summary>
    /// Holds at most one pending edit: each Request call replaces the last, so only the latest
    /// request in a frame runs.
    /// </summary>
    private Func<string?>? _requested;

    public ActionEditor(MissionDocument source, EditHistory history, SceneSync sync, SelectionState selection)
    {
        _source = source;
        _history = history;
        _sync = sync;
        _selection = selection;
    }

    public MissionDocument Source => _source;

    /// <summary>
    /// The outcome of the last request that ran: null on success, otherwise the reason. It keeps
    /// its value through frames where nothing was requested.
    /// </summary>
    public string? Failure { get; private set; }

    // Why the selected action can be changed at all; null is that it can.
    public string? WhyFixed(short action)
        => _source.Layout.Entry(ActionRow, action) is not null ? null : "That trigger is not in the mission.";

    // Why the action cannot take `type`; null is that it can. Asked while the
    // gate is open, so the reason shows in the dropdown itself.
    public string? WhyNoType(short action, short type)
        => WhyFixed(action) ?? ActionEditing.WhyNoType(_source, action, type);

    public string? WhyNoAddArea(short action, short area = -1)
        => WhyFixed(action) ?? ActionEditing.WhyNoAddArea(_source, action, area);

    public string? WhyNoAddPair(short action)
        => WhyFixed(action) ?? ActionEditing.WhyNoAddPair(_source, action);

    // Why `follower` cannot be added to this trigger; null is that it can.
    public string? WhyNoFollow(TriggerFollower follower)
        => TriggerFollowers.WhyNoAdd(_source, follower);

    // What deleting the action found referencing it: other triggers that FOLLOW
    // onto it, the timers and group it stamps, wired objects, contingencies whose
    // completion list it is on — the same namers the detach walk undoes, or the
    // leftover references would name nothing. `Fixed` is why it cannot be
    // deleted at all.
    public TriggerDeleteBlockers BlockersOf(short action)
    {
        if (WhyFixed(action) is { } fixedReason)
        {
            return TriggerDeleteBlockers.Because(fixedReason);
        }

        ActionNamers n = ActionEditing.Namers(_source, action);

        // One counter shared by all four Distinct calls, so it totals the targets with guid -1
        // across timers, groups, objects and orders.
        int options = 0;
        List<short> timers = Distinct(n.Timers, (_, guid) => guid, ref options);
        List<short> openGroups = Distinct(n.Groups, (_, guid) => guid, ref options);
        List<ObjectKey> openObjects = Distinct(n.Objects, (r, guid) => new ObjectKey(r.Row, guid), ref options);
        List<short> orders = Distinct(n.Orders, (_, guid) => guid, ref options);
        List<EndsOrder> contingencies = [];
        int fixedOrders = 0;
        // Every group slot whose OrderRefs holds the guid becomes one EndsOrder. A guid found in
        // no group's OrderRefs is counted in fixedOrders instead.
        foreach (short guid in orders)
        {
            int before = contingencies.Count;
            foreach (LayoutEntry<MissionGroup164> entry in _source.Layout.Entries<MissionGroup164>())
            {
                short[] refs = entry.Fields.OrderRefs;
                for (int slot = 0; slot < refs.Length; slot++)
                {
                    if (refs[slot] == guid)
                    {
                        contingencies.Add(new EndsOrder(entry.Guid, slot));
                    }
                }
            }

            // Nothing was added for this guid, so no group lists it.
            if (contingencies.Count == before)
            {
                fixedOrders++;
            }
        }

        return new TriggerDeleteBlockers(
            null,
            timers,
            openGroups,
            openObjects,
            contingencies.Distinct().ToList(),
            options,
            fixedOrders);
    }

    public void RequestCreate(short area = -1)
    {
        // Built now but run later, so the area and the checks apply when RunRequest runs.
        _requested = () =>
        {
            // The action this creates on request, given an area.
            short created = -1;

            return Commit(
                () => ActionEditing.Create(_source, area, out created),
                () => created);
        };
    }

    public void RequestDelete(short action)
    {
        _requested = () =>
        {
            // Worked out again at run time, so anything that changed since the request was made is
            // counted.
            TriggerDeleteBlockers blockers = BlockersOf(action);
            if (!blockers.None)
            {
                // A fixed reason wins. Otherwise the message points to the view that lists the
                // blockers.
                return blockers.Fixed ?? "Something references it; its view says what.";
            }

            // Nothing selects — the trigger is gone.
            return Commit(() => ActionEditing.Delete(_source, action), selected: null);
        };
    }

    public void RequestType(short action, short type)
        => Ask(action, () => ActionEditing.SetType(_source, action, type));

    public void RequestTarget(short action, short target)
        => Ask(action, () => ActionEditing.SetTarget(_source, action, target));

    public void RequestVerb(short action, short verb)
        => Ask(action, () => ActionEditing.SetVerb(_source, action, verb));

    public void RequestAddArea(short action, short area)
        => Ask(action, () => ActionEditing.AddArea(_source, action, area));

    public void RequestArea(short action, int slot, short area)
        => Ask(action, () => ActionEditing.SetArea(_source, action, slot, area));

    public void RequestRemoveArea(short action, int slot)
        => Ask(action, () => ActionEditing.RemoveArea(_source, action, slot));

    public void RequestAddPair(short action)
        => Ask(action, () => ActionEditing.AddPair(_source, action));

    public void RequestPair(short action, int slot, short counter, short op)
        => Ask(action, () => ActionEditing.SetPair(_source, action, slot, counter, op));

    public void RequestRemovePair(short action, int slot)
        => Ask(action, () => ActionEditing.RemovePair(_source, action, slot));

    // The message this one says, or -1 for none.
    public void RequestMessage(short action, short id)
        => Ask(action, () => ActionEditing.SetMessage(_source, action, id));

    // Appends `follower` to this trigger's chain. Ask's failure is shown
    // under the dropdown via WhyNoFollow.
    public void RequestFollow(short action, TriggerFollower follower)
        => Ask(action, () => TriggerFollowers.Add(_source, action, follower));

    // Detaches `follower` from whichever chain holds it.
    public void RequestUnfollow(short action, TriggerFollower follower)
        => Ask(action, () => TriggerFollowers.Remove(_source, follower));

    // Gives this delay timer one of its own countdowns.
    public void RequestNewCountdown(short action)
        => Ask(action, () => DelayedActions.Create(_source, action, out _, out _));

    /// <summary>
    /// `action` is used only for the WhyFixed gate. The countdown is removed by its own id alone.
    /// </summary>
    public void RequestRemoveCountdown(short action, short countdown)
        => Ask(action, () => DelayedActions.Remove(_source, countdown));

    // The delay between this countdown's firings, in whole seconds.
    public void RequestCountdownDelay(short action, short countdown, int seconds)
        => Ask(action, () => TimerEditing.SetDelay(_source, countdown, seconds));

    // Why a group's deployed action cannot be set to anything at all; null is
    // that it can. Asked while the gate is open, so the reason shows under the
    // dropdown.
    public string? WhyNoDeployment(short group)
        => ActionWiring.WhyNoDeployment(_source, group);

    public void RequestDeployment(short group, short action)
    {
        _requested = () =>
        {
            // Checked when the request runs, not when it is made.
            string? ableReason = WhyNoDeployment(group);
            return ableReason ?? Commit(() => ActionWiring.SetDeployment(_source, group, action));
        };
    }

    // Why this object's action cannot be set to anything at all; null is that
    // it can. Asked while the gate is open, so the reason shows under the
    // dropdown. Accepts a row the object is no longer on, so a stale dropdown
    // names that rather than failing.
    public string? WhyNoObjectAction(ObjectKey key)
        => _source.Layout.Entry(key.Row, key.Guid) is null
            ? EditorToolbox.ObjectGone(key.Row)
            : ActionWiring.WhyNoObjectAction(_source, key.Row, key.Guid);

    // Why the object cannot be changed to none; null when it can, or when its
    // action cannot be set at all.
    public string? WhyNoNone(ObjectKey key, bool defeated)
        => WhyNoObjectAction(key) is null
            ? ActionWiring.WhyNoNone(_source, MsnField.RosterAction(key.Row, defeated), key.Guid)
            : null;

    public void RequestObjectAction(ObjectKey key, bool defeated, short action)
    {
        _requested = () =>
        {
            string? ableReason = WhyNoObjectAction(key);
            return ableReason ?? Commit(() =>
                ActionWiring.SetObjectAction(_source, key.Row, key.Guid, defeated, action));
        };
    }

    // Run the request asked for this frame, under a gate that is closed.
    public void RunRequest()
    {
        if (_requested is null)
        {
            return;
        }

        // Cleared before the call, so the request runs only once even if it throws an exception
        // that Commit does not catch.
        Func<string?> request = _requested;
        _requested = null;

        Failure = request();
    }

    // An edit that cannot do what the view promised, and therefore records
    // nothing — surfaced, like every other failed edit, rather than thrown.
    private void Ask(short action, Func<MsnEdit> edit)
    {
        // Edits queued through Ask select nothing afterward, because Commit's selector is left
        // null.
        _requested = () => WhyFixed(action) ?? Commit(edit);
    }

    // `selected` is what to select afterward — this action, the new one, or
    // null for none (after a delete).
    private string? Commit(Func<MsnEdit> edit, Func<short?>? selected = null)
    {
        MsnEdit result;
        try
        {
            // Only these two exception types become a Failure message, and then nothing is
            // recorded. Any other exception propagates.
            result = _sync.Run(edit);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentOutOfRangeException)
        {
            return exception.Message;
        }

        // Recorded only after the edit returned, so a caught failure leaves the history unchanged.
        _history.Record(new RecordsEdit(_sync, result));

        // Invoked after the edit, so a ref value set by the edit is already in place. Null or -1
        // leaves the current selection as it is.
        short? id = selected?.Invoke();
        if (id is not null and not -1)
        {
            _selection.Current = new ActionSelection((short)id);
        }

        return null;
    }

    // Distinct, by their target identity — two rows of the same group are one
    // thing to delete — and counting any target whose guid is -1.
    private List<T> Distinct<T>(IEnumerable<MsnRecordId> records, Func<MsnRecordId, short, T> identity, ref int options)
    {
        // Records that no longer resolve are skipped, and guid -1 is only counted. The result is
        // deduplicated by the default equality of T. For example, two records of group guid 5 give
        // one entry 5.
        List<T> found = [];

        foreach (MsnRecordId record in records)
        {
            // A record that is not there any more targets nothing.
            MapObject? hit = _source.RecordAt(record);
            if (hit is null)
            {
                continue;
            }

            if (hit.GUID == -1)
            {
                options++;
            }
            else
            {
                found.Add(identity(record, hit.GUID));
            }
        }

        return found.Distinct().ToList();
    }
}
