using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One record that presents a place of a mission, and the condition it presents under.
/// </summary>
/// <param name="Record">The row and index of the record.</param>
/// <param name="Condition">The GUID of the condition variable it tests, or -1 for always.</param>
public readonly record struct PresenceRecord(MsnRecordId Record, short Condition);

/// <summary>
/// The conditions a mission's places are set under. A place is not one word in one row. Several
/// records can present it at once, so this names every record one presents, the conditions each
/// may use, and writes them all in one change.
/// </summary>
public static class RecordConditions
{
    private const int OrderRow = 15;
    private const int GroupRow = 16;
    private const int ObjectiveRow = 17;

    /// <summary>
    /// A record that is present always.
    /// </summary>
    public const short Always = -1;

    /// <summary>
    /// Why a squad's presence is not set here. Group 0's members are the squad, which the squad picker sets,
    /// not a mission group's.
    /// </summary>
    public const string SquadPresence = "The squad is built from group 0's members, so its presence is not set here.";

    /// <summary>
    /// Every record a target names, in file order, with the condition word each presents under. An
    /// objective names one record.
    /// </summary>
    public static IReadOnlyList<PresenceRecord> Records(MissionDocument document, PresenceTarget target)
    {
        if (target.Row == ObjectiveRow)
        {
            MissionObjective58[] objectives = document.Mission.Objectives ?? Array.Empty<MissionObjective58>();
            // An index out of range or a null entry gives no records, which WhyFixed reports as
            // Gone.
            if (target.Index < 0 || target.Index >= objectives.Length || objectives[target.Index] is not { } objective)
            {
                return Array.Empty<PresenceRecord>();
            }

            return new[] { new PresenceRecord(new MsnRecordId(ObjectiveRow, target.Index), objective.ConditionRef) };
        }

        short guid = GuidOf(document, target);
        List<PresenceRecord> result = new List<PresenceRecord>();
        // An empty or out-of-range order slot gives -1. Without this return, the scan below would
        // match every record whose GUID is -1.
        if (guid == -1)
        {
            return result;
        }

        Array records = MsnRows.Get(document.Mission, target.Row);
        for (int index = 0; index < records.Length; index++)
        {
            if (records.GetValue(index) is MapObject record && record.GUID == guid)
            {
                result.Add(new PresenceRecord(new MsnRecordId(target.Row, index), ConditionOf(record)));
            }
        }

        return result;
    }

    /// <summary>
    /// The condition every record shares, or null when they differ or there are none: the value the panel
    /// shows for a place.
    /// </summary>
    public static short? Shared(MissionDocument document, PresenceTarget target)
    {
        IReadOnlyList<PresenceRecord> records = Records(document, target);
        // Conditions [5, 5] give 5, while [5, -1] and an empty list both give null. Callers that
        // must tell these apart check the count first, as WhyFixed does.
        return records.Count > 0 && records.All(record => record.Condition == records[0].Condition)
            ? records[0].Condition
            : null;
    }

    /// <summary>
    /// The GUID a target's records hold. For an order it is the GUID in its group's slot, or -1 for a
    /// slot out of range.
    /// </summary>
    public static short GuidOf(MissionDocument document, PresenceTarget target)
    {
        if (target.Row != OrderRow)
        {
            return target.Guid;
        }

        // Slots run from 0 to 9. The check keeps the index below inside the group's ten orders.
        if (target.Slot < 0 || target.Slot >= 10)
        {
            return -1;
        }

        return GroupOrders.Orders(document, target.Group)[target.Slot];
    }

    /// <summary>
    /// Whether a condition may set a place's presence: one of type 0 always, one of type 2 only while its
    /// parent is of type 1.
    /// </summary>
    public static bool Offered(MissionDocument document, short condition)
    {
        // The lookup comes first, so Record is only asked for a condition that is in the file.
        if (ConditionEditing.IndexOf(document, condition) is null)
        {
            return false;
        }

        MissionCondition14 record = ConditionEditing.Record(document, condition);
        // A type 2 condition with no parent gives a null Type, which is not 1, so it is not
        // offered.
        return record.Type switch
        {
            0 => true,
            2 => ConditionEditing.ParentOf(document, condition)?.Type == 1,
            _ => false
        };
    }

    /// <summary>
    /// The conditions a record may be set under, in condition-word order.
    /// </summary>
    public static IReadOnlyList<short> Choices(MissionDocument document)
    {
        // Offered runs after Distinct, so each GUID is judged once. The order is that of first
        // appearance.
        return ConditionEditing.Records(document)
            .Select(record => record.GUID)
            .Where(guid => guid != Always)
            .Distinct()
            .Where(guid => Offered(document, guid))
            .ToList();
    }

    /// <summary>
    /// Why a place is no longer in the file.
    /// </summary>
    public static string Gone(PresenceTarget target) => "Not found.";

    /// <summary>
    /// Why a place's presence may not be set here, or null while it may be: a place with no records, the
    /// squad's group, a first order its group needs, or records that carry different conditions.
    /// </summary>
    public static string? WhyFixed(MissionDocument document, PresenceTarget target)
    {
        // Order matters here. Once a missing place is caught first, a null from Shared at the end
        // can only mean mixed conditions.
        if (Records(document, target).Count == 0)
        {
            return Gone(target);
        }

        if (InSquad(document, target))
        {
            return SquadPresence;
        }

        // Only slot 0 can be held by the group's need for a first order.
        if (target.Row == OrderRow && target.Slot == 0 && GroupOrders.WhyNeedsFirstOrder(document, target.Group) is { } firstOrder)
        {
            return firstOrder;
        }

        return Shared(document, target) is not null
            ? null
            : "Its records carry different conditions.";
    }

    /// <summary>
    /// Why a place may not be set to CONDITION, or null while it may be: where its presence is fixed, where
    /// the condition is not in the file, and where the condition is not offered.
    /// </summary>
    public static string? WhyNoPresence(MissionDocument document, PresenceTarget target, short condition)
    {
        if (WhyFixed(document, target) is { } reason)
        {
            return reason;
        }

        // Always needs no condition lookup. It is allowed once the place is not fixed.
        if (condition == Always)
        {
            return null;
        }

        if (ConditionEditing.IndexOf(document, condition) is null)
        {
            return "Not found.";
        }

        return Offered(document, condition)
            ? null
            : $"Condition {condition} is not a flag test or a range over a draw.";
    }

    /// <summary>
    /// Sets a place's presence to CONDITION, in one change, on every record the place names.
    /// </summary>
    public static MsnEdit SetPresence(MissionDocument document, PresenceTarget target, short condition, out short written)
    {
        if (WhyNoPresence(document, target, condition) is { } reason)
        {
            throw new InvalidOperationException(reason);
        }

        // The value stays -1 unless Write runs. An objective also gives -1.
        short first = -1;
        // Every record is written inside one Change, so a single undo restores all of them
        // together.
        MsnEdit applied = document.Change(() => { first = Write(document, target, condition); });
        written = first;
        return applied;
    }

    /// <summary>
    /// Why a member's presence may not move to GROUP, or null while it may: neither may be fixed, the member
    /// must be present under a condition, and the group must be present always.
    /// </summary>
    public static string? WhyNoMoveToGroup(MissionDocument document, PresenceTarget member, short group)
    {
        PresenceTarget groupTarget = PresenceTarget.Of(GroupRow, group);
        // When both are fixed, the member's reason is reported.
        if ((WhyFixed(document, member) ?? WhyFixed(document, groupTarget)) is { } reason)
        {
            return reason;
        }

        // A null here means no records or mixed conditions. Both are turned away along with
        // Always.
        if (Shared(document, member) is not short memberPresence || memberPresence == Always)
        {
            return "It is present always.";
        }

        return Shared(document, groupTarget) == Always
            ? null
            : "Its group is not always present.";
    }

    /// <summary>
    /// Moves a member's presence to GROUP in one change: the group takes the member's condition, then the
    /// member is set present always.
    /// </summary>
    public static MsnEdit MoveToGroup(MissionDocument document, PresenceTarget member, short group)
    {
        if (WhyNoMoveToGroup(document, member, group) is { } reason)
        {
            throw new InvalidOperationException(reason);
        }

        // The checks above ensure Shared gave a single condition other than Always.
        short presence = Shared(document, member)!.Value;
        PresenceTarget groupTarget = PresenceTarget.Of(GroupRow, group);
        return document.Change(() =>
        {
            // Both writes share one Change, so undo returns the group and the member together.
            Write(document, groupTarget, presence);
            Write(document, member, Always);
        });
    }

    /// <summary>
    /// The distinct conditions of the layout variations that hold words for a target's entry. Empty for an
    /// objective or where the layout has no entry.
    /// </summary>
    public static IReadOnlyList<short> VariationConditions(MissionDocument document, PresenceTarget target)
    {
        // An objective has no layout entry. For a bad order slot, GuidOf gives -1, and that is
        // what Entry is asked for.
        LayoutEntry? entry = target.Row == ObjectiveRow ? null : document.Layout.Entry(target.Row, GuidOf(document, target));
        return entry is null
            ? Array.Empty<short>()
            : entry.Variations.Where(variation => variation.Words.Count > 0).Select(variation => variation.Condition).Distinct().ToList();
    }

    /// <summary>
    /// Whether any of a target's records draws from a random table.
    /// </summary>
    public static bool PicksFromRandomTable(MissionDocument document, PresenceTarget target)
    {
        return Records(document, target).Any(record =>
        {
            MapObject mapObject = document.RecordAt(record.Record);
            return mapObject switch
            {
                MechRosterEntry144 ground => ground.RandomTableKey != -1,
                FlyerRosterEntry102 flying => flying.RandomTableKey != -1,
                BaseRosterEntry62 patrol => patrol.RandomTableKey != -1,
                MissionOrder22 order => order.RandomTableKey != -1,
                _ => false
            };
        });
    }

    /// <summary>
    /// Writes CONDITION to every record of a target and returns the GUID written, or -1 for an objective.
    /// </summary>
    internal static short Write(MissionDocument document, PresenceTarget target, short condition)
    {
        switch (target.Row)
        {
            case OrderRow:
            {
                short orderGuid = GroupOrders.Own(document, target.Group, target.Slot);
                document.RewriteEvery<MapObject>(OrderRow, orderGuid, record => SetCondition(record, condition));
                return orderGuid;
            }

            case ObjectiveRow:
                document.Rewrite<MissionObjective58>(ObjectiveRow, target.Index, record => record.ConditionRef = condition);
                return -1;

            default:
                document.RewriteEvery<MapObject>(target.Row, target.Guid, record => SetCondition(record, condition));
                return target.Guid;
        }
    }

    private static bool InSquad(MissionDocument document, PresenceTarget target)
    {
        short squad = SquadRoster.Squad(document);
        // A squad of -1 means there is none, so nothing is in it.
        return squad != -1 && target.Row switch
        {
            >= 12 and <= 14 => RosterDeletion.Check(document, target.Row, target.Guid).InSquad,
            OrderRow => target.Group == squad,
            GroupRow => target.Guid == squad,
            _ => false
        };
    }

    /// <summary>
    /// This switch and SetCondition must list the same record types. Any other type, or an
    /// objective, throws.
    /// </summary>
    private static short ConditionOf(MapObject record) => record switch
    {
        MechRosterEntry144 entry => entry.ConditionRef,
        FlyerRosterEntry102 entry => entry.ConditionRef,
        BaseRosterEntry62 entry => entry.ConditionRef,
        MissionOrder22 entry => entry.ConditionRef,
        MissionGroup164 entry => entry.ConditionRef,
        _ => throw new InvalidOperationException($"A {record.GetType().Name}'s presence is not set here.")
    };

    private static void SetCondition(MapObject record, short condition)
    {
        switch (record)
        {
            case MechRosterEntry144 entry: entry.ConditionRef = condition; break;
            case FlyerRosterEntry102 entry: entry.ConditionRef = condition; break;
            case BaseRosterEntry62 entry: entry.ConditionRef = condition; break;
            case MissionOrder22 entry: entry.ConditionRef = condition; break;
            case MissionGroup164 entry: entry.ConditionRef = condition; break;
            default: throw new InvalidOperationException($"A {record.GetType().Name}'s presence is not set here.");
        }
    }
}

/// <summary>
/// One place's presence records, named without the file it is in. An order's records are found through
/// its group and its slot, not a GUID of its own.
/// </summary>
public sealed record PresenceTarget
{
    /// <summary>
    /// These must equal RecordConditions' OrderRow and ObjectiveRow.
    /// </summary>
    private const int OrderRow = 15;
    private const int ObjectiveRow = 17;

    private PresenceTarget(int row, short guid, short group, int slot, int index)
    {
        Row = row;
        Guid = guid;
        Group = group;
        Slot = slot;
        Index = index;
    }

    /// <summary>
    /// The row the records lie in.
    /// </summary>
    public int Row { get; }

    /// <summary>
    /// The GUID the records hold, for every row but an order's and an objective's.
    /// </summary>
    public short Guid { get; }

    /// <summary>
    /// The mission group whose order it is, for an order.
    /// </summary>
    public short Group { get; }

    /// <summary>
    /// The order's slot in that group's own block.
    /// </summary>
    public int Slot { get; }

    /// <summary>
    /// The objective's index.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// The GUID in a record's own row.
    /// </summary>
    public static PresenceTarget Of(int row, short guid)
    {
        // The and binds tighter than or, so only rows 12, 13, 14 and 16 pass. Row 15 needs
        // OrderSlot and row 17 needs Objective.
        if (row is < 12 or > 14 and not 16)
        {
            throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 and 16 are the GUID rows a presence is set for.");
        }

        // A value of -1 marks group, slot and index as unused for a GUID row.
        return new PresenceTarget(row, guid, -1, -1, -1);
    }

    /// <summary>
    /// A group's order in one of its slots; an empty one names a slot with no order.
    /// </summary>
    public static PresenceTarget OrderSlot(short group, int slot) => new(OrderRow, -1, group, slot, -1);

    /// <summary>
    /// A mission objective.
    /// </summary>
    public static PresenceTarget Objective(int index) => new(ObjectiveRow, -1, -1, -1, index);
}
