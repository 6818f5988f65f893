/*
 * Plans and performs the deletion of roster records (rows 12 to 14) and group records (row 16)
 * from a mission document. Check and CheckGroup only read the mission and return a check object.
 * Delete and DeleteGroup refuse to go on unless that object's Allowed is set, and then run the
 * removals inside document.Change. During an edit, each removed record's point references are read
 * before it goes and are handed to RouteEditing.RemoveLeftBehind at the end. A GUID of -1 is
 * treated throughout as an empty reference.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

public static class RosterDeletion
{
    /// <summary>
    /// Both Check and CheckGroup rely on rows 12 to 14 being consecutive, so a roster row and a
    /// group member kind convert by subtracting or adding 12.
    /// </summary>
    private const int ActionRow = 10, MechRow = 12, FlyerRow = 13, StructureRow = 14, OrderRow = 15,
        GroupRow = 16, ObjectiveRow = 17;

    /// <summary>
    /// Throws when the row holds no record with this GUID, which includes GUID -1. Rows outside 12
    /// to 14 throw ArgumentOutOfRangeException from RosterRow.
    /// </summary>
    public static RosterDeleteCheck Check(MissionDocument document, int row, short guid)
    {
        var mission = document.Mission;
        var records = RosterRecords(mission, row, guid);

        if (records.Count == 0)
            throw new InvalidOperationException($"Row {row} has no record with GUID {guid}.");

        // The row maps to the member kind a holding group must have: 12 gives 0, 13 gives 1 and 14
        // gives 2.
        var category = (short)(row - MechRow);
        // The subject kind and action type are also derived from the row; for row 13 this searches
        // for subject kind 2 and action type 8.
        var members = NamersOf((short)(row - 11), (short)(row - 5), guid, mission);

        var transitive = new List<short>();
        var emptied = new List<(short Group, MsnNamers Namers)>();
        var groups = mission.Groups ?? [];

        // A group GUID can span several records, so each distinct group is judged over all its
        // records together. It counts only when its member kind matches and some record lists this
        // GUID.
        foreach (var group in groups.Select(record => record.GUID).Where(group => group != -1).Distinct())
        {
            var groupRecords = groups.Where(record => record.GUID == group).ToList();
            if (KindOf(groupRecords) != category) continue;
            if (!groupRecords.Any(record => record.MemberRefs.Contains(guid))) continue;
            transitive.Add(group);

            // A group would be emptied when every slot in every one of its records is -1 or this
            // GUID; for GUID 5, slots [5, -1] and [-1, -1] qualify.
            if (groupRecords.All(record => record.MemberRefs.All(member => member == -1 || member == guid)))
                emptied.Add((group, NamersOf(0, ActionRow, group, mission)));
        }

        var squad = SquadRoster.Squad(document);

        // The first flag is set only for mechs, and only when a squad exists (it is not -1) and is
        // one of the groups holding this GUID.
        return new RosterDeleteCheck(
            row == MechRow && squad != -1 && transitive.Contains(squad),
            members,
            FiredActions(mission, row, records),
            transitive,
            emptied);
    }

    public static MsnEdit Delete(MissionDocument document, int row, short guid)
    {
        var check = Check(document, row, guid);

        if (!check.Allowed)
            throw new InvalidOperationException(
                $"Row {row}'s GUID {guid} is referenced or needed by the mission, or is in the player's squad.");

        return document.Change(() => Take(document, row, guid, check));
    }

    public static GroupDeleteCheck CheckGroup(MissionDocument document, short group)
    {
        var records = (document.Mission.Groups ?? []).Where(record => record.GUID == group).ToList();

        if (group == -1 || records.Count == 0)
            throw new InvalidOperationException($"Row 16 has no record with GUID {group}.");

        var kind = KindOf(records);
        // Member kinds 0 to 2 map to rows 12 to 14. Any other kind gives 0, which leaves both
        // member lists empty.
        var kindRow = kind is >= 0 and <= 2 ? MechRow + kind : 0;
        var members = new List<(short Guid, RosterDeleteCheck Check)>();
        var rescued = new List<short>();

        if (kindRow != 0)
        {
            var distinct = records.SelectMany(record => record.MemberRefs).Where(member => member != -1).Distinct();

            foreach (var member in distinct)
            {
                // Slots naming no roster record are skipped, because Check would throw for them.
                if (RosterRecords(document.Mission, kindRow, member).Count == 0) continue;

                var memberCheck = Check(document, kindRow, member);
                // A member also held by another group is kept and reported as rescued. Only
                // members held by this group alone are deleted along with it.
                if (memberCheck.MemberOf.Any(other => other != group)) rescued.Add(member);
                else members.Add((member, memberCheck));
            }
        }

        return new GroupDeleteCheck(
            SquadRoster.Squad(document) == group,
            GroupNamers(document, group),
            kindRow,
            members,
            rescued);
    }

    public static MsnEdit DeleteGroup(MissionDocument document, short group)
    {
        var check = CheckGroup(document, group);

        if (!check.Allowed)
            throw new InvalidOperationException($"Group {group} is referenced or needed by the mission, or is the player's squad.");

        return document.Change(() =>
        {
            var left = new List<short>();

            // Members are removed outright without ClearMember, because the group record listing
            // them is removed right after.
            foreach (var member in check.Members)
            {
                left.AddRange(PointsOf(document, check.Row, member.Guid));
                document.Remove(check.Row, member.Guid);
            }

            RemoveGroup(document, group);
            RouteEditing.RemoveLeftBehind(document, left);
        });
    }

    /// <summary>
    /// Expects a check computed for the same row and GUID. Each group in MemberOf is either removed
    /// whole, when it is listed as emptied, or has just this GUID cleared.
    /// </summary>
    internal static void Take(MissionDocument document, int row, short guid, RosterDeleteCheck check)
    {
        // Points must be read before Remove, because afterwards PointsOf finds no record.
        var points = PointsOf(document, row, guid);
        document.Remove(row, guid);

        foreach (var group in check.MemberOf)
        {
            if (check.EmptiedGroups.Any(emptied => emptied.Group == group)) RemoveGroup(document, group);
            else document.ClearMember(group, guid);
        }

        RouteEditing.RemoveLeftBehind(document, points);
    }

    internal static void RemoveGroup(MissionDocument document, short group)
    {
        // Order GUIDs are collected while the group's records still exist.
        var orders = (document.Mission.Groups ?? [])
            .Where(record => record.GUID == group).SelectMany(record => record.OrderRefs)
            .Where(order => order != -1).Distinct().ToList();

        var points = PointsOf(document, GroupRow, group);
        document.Remove(GroupRow, group);

        foreach (var order in orders)
        {
            // SlotsNaming is asked after the group is gone, so this group's slots no longer count.
            // An order still named elsewhere is kept, and an order GUID with no row 15 record is
            // skipped.
            if (GroupOrders.SlotsNaming(document, order) != 0) continue;
            if ((document.Mission.Orders ?? []).All(record => record.GUID != order)) continue;

            points.AddRange(PointsOf(document, OrderRow, order));
            document.Remove(OrderRow, order);
        }

        RouteEditing.RemoveLeftBehind(document, points);
    }

    internal static List<short> PointsOf(MissionDocument document, int row, short guid)
    {
        var mission = document.Mission;
        // The switch runs before the -1 test, so a row outside 12 to 16 throws even for GUID -1.
        IEnumerable<short> raw = row switch
        {
            MechRow => (mission.Mechs ?? []).Where(record => record.GUID == guid).Select(record => record.PositionRef),
            FlyerRow => (mission.Flyers ?? []).Where(record => record.GUID == guid).Select(record => record.PositionRef),
            StructureRow => (mission.Bases ?? []).Where(record => record.GUID == guid).Select(record => record.PositionRef),
            OrderRow => (mission.Orders ?? []).Where(record => record.GUID == guid).Select(record => record.PointRef),
            GroupRow => (mission.Groups ?? []).Where(record => record.GUID == guid).Select(record => record.PositionRef),
            _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 16 name a point by GUID.")
        };

        // Duplicates and -1 entries are dropped; positions [7, -1, 7] give [7].
        return guid == -1
            ? []
            : raw.Where(point => point != -1).Distinct().ToList();
    }

    public static MsnNamers GroupNamers(MissionDocument document, short group)
        => NamersOf(0, ActionRow, group, document.Mission);

    /// <summary>
    /// Each matching record is identified by its row and index rather than by GUID. Subject kind 0
    /// with action type 10 is the form used for groups.
    /// </summary>
    private static MsnNamers NamersOf(short subjectKind, short actionType, short guid, MissionFile mission)
    {
        var objectives = new List<MsnRecordId>();
        var objectiveRow = mission.Objectives ?? [];
        for (var index = 0; index < objectiveRow.Length; index++)
        {
            var record = objectiveRow[index];
            if (record is not null && record.SubjectKind == subjectKind && record.SubjectRef == guid)
                objectives.Add(new MsnRecordId(ObjectiveRow, index));
        }

        var actions = new List<MsnRecordId>();
        var actionRow = mission.Actions ?? [];
        for (var index = 0; index < actionRow.Length; index++)
        {
            if (actionRow[index].Type == actionType && actionRow[index].TargetRef == guid)
                actions.Add(new MsnRecordId(ActionRow, index));
        }

        var orders = new List<MsnRecordId>();
        var orderRow = mission.Orders ?? [];
        for (var index = 0; index < orderRow.Length; index++)
        {
            if (orderRow[index].SubjectKind == subjectKind && orderRow[index].SubjectRef == guid)
                orders.Add(new MsnRecordId(OrderRow, index));
        }

        return new MsnNamers(objectives, actions, orders);
    }

    /// <summary>
    /// Uses the member kind of the last record that sets one, and otherwise the first record's
    /// kind, which may be -1. The list must not be empty. Kinds [-1, 1, 0] give 0.
    /// </summary>
    private static short KindOf(List<MissionGroup164> records)
        => records.LastOrDefault(record => record.MemberKind != -1)?.MemberKind ?? records[0].MemberKind;

    private static List<MsnRecordId> FiredActions(MissionFile mission, int row, List<RosterRecord> records)
    {
        var templates = records.Where(record => record.Key != -1)
            .SelectMany(record => Templates(mission, row, record.Key));

        var actionRow = mission.Actions ?? [];
        // Action GUIDs are deduplicated before lookup, so shared template actions appear once.
        // Each GUID maps to the index of the first action carrying it, and GUIDs with no action
        // are dropped.
        return records.Concat(templates)
            .SelectMany(record => new[] { record.Engaged, record.Defeated })
            .Where(action => action != -1).Distinct()
            .Select(action => Array.FindIndex(actionRow, record => record.GUID == action))
            .Where(index => index >= 0)
            .Select(index => new MsnRecordId(ActionRow, index))
            .ToList();
    }

    /// <summary>
    /// Type 3 conditions whose FlagIndexOrRangeLower equals the key are parents, and type 2
    /// conditions referring to a parent are children. The result is the row's roster records whose
    /// condition is one of those children.
    /// </summary>
    private static IEnumerable<RosterRecord> Templates(MissionFile mission, int row, short key)
    {
        var conditions = mission.Conditions ?? [];

        var parents = conditions
            .Where(condition => condition.Type == 3 && condition.FlagIndexOrRangeLower == key)
            .Select(condition => condition.GUID).ToHashSet();

        var children = conditions
            .Where(condition => condition.Type == 2 && parents.Contains(condition.ConditionRef))
            .Select(condition => condition.GUID).ToHashSet();

        return RosterRow(mission, row).Where(record => children.Contains(record.Condition));
    }

    /// <summary>
    /// A shared shape for mech, flyer and base records, so the roster checks treat the three rows
    /// alike.
    /// </summary>
    private readonly record struct RosterRecord(short Guid, short Condition, short Key, short Engaged, short Defeated);

    private static List<RosterRecord> RosterRecords(MissionFile mission, int row, short guid)
        => guid == -1 ? [] : RosterRow(mission, row).Where(record => record.Guid == guid).ToList();

    private static IEnumerable<RosterRecord> RosterRow(MissionFile mission, int row) => row switch
    {
        MechRow => (mission.Mechs ?? []).Select(record => new RosterRecord(
            record.GUID, record.ConditionRef, record.RandomTableKey, record.EngagementActionRef, record.DefeatActionRef)),

        FlyerRow => (mission.Flyers ?? []).Select(record => new RosterRecord(
            record.GUID, record.ConditionRef, record.RandomTableKey, record.EngagementActionRef, record.DefeatActionRef)),

        StructureRow => (mission.Bases ?? []).Select(record => new RosterRecord(
            record.GUID, record.ConditionRef, record.RandomTableKey, record.EngagementActionRef, record.DefeatActionRef)),

        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters.")
    };
}
