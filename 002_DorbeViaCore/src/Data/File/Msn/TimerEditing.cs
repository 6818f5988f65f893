using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Every countdown in a mission: the action timers, each starting one action after a delay and firing up to ten
/// triggers.
///
/// <para>A countdown's triggers fill its ten places from the front, -1 meaning empty, and every path here fills or
/// empties a prefix.</para>
/// </summary>
public static class TimerEditing
{
    /// <summary>The action timer roster.</summary>
    private const int TimerRow = 11;

    /// <summary>The action roster.</summary>
    private const int ActionRow = 10;

    /// <summary>The ten trigger places of the record.</summary>
    public const int Slots = 10;

    /// <summary>The most seconds a countdown waits: the field is a word.</summary>
    public const short MaxDelay = short.MaxValue;

    /// <summary>The delay the editor gives a new countdown.</summary>
    public const short NewDelay = 10;

    /// <summary>A countdown firing no triggers, appended at the end of the list; its guid.</summary>
    public static MsnEdit Create(MissionDocument document, out short guid, short start = -1)
    {
        // -1 is allowed because a countdown may start no action.
        CheckAction(document, start, whyNoneAllowed: true);
        var added = (short)-1;
        // The append is one undoable change; the new guid is read out of the lambda.
        var edit = document.Change(() => document.Append(TimerRow, NewRecord(start), out added));
        guid = added;
        return edit;
    }

    /// <summary>A new countdown's record: no condition and no triggers.</summary>
    internal static ActionTimer30 NewRecord(short start) => new()
    {
        ConditionRef = -1,
        Unk04 = -1,
        PrimaryActionRef = start,
        Delay = NewDelay,
        SequenceRefs = Enumerable.Repeat((short)-1, Slots).ToArray(),
    };

    /// <summary>A countdown's record.</summary>
    public static ActionTimer30 Fields(MissionDocument document, short timer) =>
        document.Layout.Entry<ActionTimer30>(timer)?.Fields
        ?? throw new InvalidOperationException("That countdown is not in the mission.");

    /// <summary>The action a countdown starts, -1 for none or one no longer in the mission.</summary>
    public static short Start(MissionDocument document, short timer) =>
        ActionGuid(document, Fields(document, timer).PrimaryActionRef);

    /// <summary>The triggers a countdown fires, -1 where a place is empty or its action is gone.</summary>
    public static short[] Fired(MissionDocument document, short timer) =>
        Fields(document, timer).SequenceRefs.Select(action => ActionGuid(document, action)).ToArray();

    /// <summary>How many leading slots of <paramref name="fired"/> are filled.</summary>
    public static int Filled(short[] fired)
    {
        // Counts up to the last filled place, which is the prefix length only while the list is
        // packed. An all-empty list gives 0, and {5, 7, -1, ...} gives 2.
        var last = Array.FindLastIndex(fired, action => action != -1);
        return last + 1;
    }

    /// <summary>Starts a countdown with another action, or with none.</summary>
    public static MsnEdit SetStart(MissionDocument document, short timer, short action)
    {
        // Called only so that a missing countdown throws before any edit is made.
        Fields(document, timer);
        CheckAction(document, action, whyNoneAllowed: true);
        return document.Change(() => document.SetField(MsnField.TimerStart, timer, action));
    }

    /// <summary>Waits between the condition and the firing.</summary>
    public static MsnEdit SetDelay(MissionDocument document, short timer, int seconds)
    {
        // Checked as an int before narrowing, so 40000 throws instead of wrapping to a negative
        // short.
        if (seconds < 0 || seconds > MaxDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds), seconds, "A delay is 0 to " + MaxDelay + " seconds.");
        }

        Fields(document, timer);
        return document.Change(() => document.SetField(MsnField.TimerDelay, timer, (short)seconds));
    }

    /// <summary>Why no trigger can be appended to a countdown: it is full, or <paramref name="action"/> is in it.</summary>
    public static string? WhyNoAddFired(MissionDocument document, short timer, short action = -1)
    {
        var fired = Fired(document, timer);
        // Slots is the fixed ten places of the record; a full prefix leaves no place to write.
        if (Filled(fired) >= Slots)
        {
            return "It already fires " + Slots + " triggers, the most it can hold.";
        }

        // With -1 the duplicate test is skipped, so a reason can be asked before any trigger is
        // picked.
        return action != -1 && fired.Contains(action) ? "It fires that trigger already." : null;
    }

    /// <summary>Another trigger after those in place.</summary>
    public static MsnEdit AddFired(MissionDocument document, short timer, short action)
    {
        CheckAction(document, action, whyNoneAllowed: false);
        // The check and the place come from one call, so the place written is the one the check
        // passed.
        var slot = NextFiredSlot(document, timer, action);
        return document.Change(() => document.SetField(MsnField.TimerFired(slot), timer, action));
    }

    /// <summary>The place <see cref="AddFired"/> writes next; the prerequisite checks share it with the write.</summary>
    internal static int NextFiredSlot(MissionDocument document, short timer, short action)
    {
        var why = WhyNoAddFired(document, timer, action);
        return why is not null ? throw new InvalidOperationException(why) : Filled(Fired(document, timer));
    }

    /// <summary>Names another trigger in a filled place.</summary>
    public static MsnEdit SetFired(MissionDocument document, short timer, int slot, short action)
    {
        var fired = Fired(document, timer);
        // Only a filled place can be renamed; appending goes through AddFired, so no gap opens.
        if (slot < 0 || slot >= Filled(fired))
        {
            throw new InvalidOperationException("There is no trigger in place " + (slot + 1) + ".");
        }

        CheckAction(document, action, whyNoneAllowed: false);
        // The place being overwritten is left out, so renaming a place to its own trigger passes.
        if (fired.Where((_, at) => at != slot).Contains(action))
        {
            throw new InvalidOperationException("It fires that trigger already.");
        }

        return document.Change(() => document.SetField(MsnField.TimerFired(slot), timer, action));
    }

    /// <summary>Takes a place out of the middle, those after it moving one place forward.</summary>
    public static MsnEdit RemoveFired(MissionDocument document, short timer, int slot)
    {
        // The list is read before the change, because the loop copies from it while overwriting
        // the same places.
        var fired = Fired(document, timer);
        var last = Filled(fired) - 1;
        if (slot < 0 || slot > last || fired[slot] == -1)
        {
            throw new InvalidOperationException("There is no trigger in place " + (slot + 1) + ".");
        }

        return document.Change(() =>
        {
            // Example: last 3 and slot 1, so places 1 and 2 take old 2 and 3.
            for (var at = slot; at < last; at++)
            {
                document.SetField(MsnField.TimerFired(at), timer, fired[at + 1]);
            }

            // The old last place is emptied so the triggers stay a prefix.
            document.SetField(MsnField.TimerFired(last), timer, -1);
        });
    }

    /// <summary>Removes the countdown.</summary>
    public static MsnEdit Delete(MissionDocument document, short timer) =>
        document.Change(() => document.Remove(TimerRow, timer));

    /// <summary>The action, -1 where it is not in the mission.</summary>
    private static short ActionGuid(MissionDocument document, short action) =>
        document.Layout.Entry(ActionRow, action) is null ? (short)-1 : action;

    /// <summary>Throws where <paramref name="action"/> cannot be one of a countdown's actions; -1 passes only where none is allowed.</summary>
    private static void CheckAction(MissionDocument document, short action, bool whyNoneAllowed)
    {
        // -1 passes only where none is allowed; any other value must name an action record.
        if (action == -1
            ? !whyNoneAllowed
            : document.Layout.Entry(ActionRow, action) is null)
        {
            throw new InvalidOperationException(action == -1
                ? "No trigger was given." : "That trigger is not in the mission.");
        }
    }
}
