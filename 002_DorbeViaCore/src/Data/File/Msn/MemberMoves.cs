using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The Map ▸ Members "Move to..." operation: a member is taken out of the group that
/// places it and put into another.
/// </summary>
public static class MemberMoves
{
    private const int PointRow = 6;
    private const int MechRow = 12;
    private const int FlyerRow = 13;
    private const int BaseRow = 14;
    private const short BaseRoster = 2;

    /// <summary>
    /// Why the member cannot be moved to that group — null when it can.
    /// </summary>
    public static string? WhyNoMove(
        MissionDocument document, int row, short member, short to, Func<int, bool> isGroundVehicle)
    {
        // Only herc, flyer and base members (rows 12 to 14) can be moved, so points are refused
        // here.
        if (row is < MechRow or > BaseRow || document.Layout.Entry(row, member) == null)
            return "Not found.";

        // The deletion check tells which groups place the member and which of them it would leave
        // empty.
        var remove = RosterDeletion.Check(document, row, member);
        if (remove.InSquad)
            return "It is in the player's squad, whose squadmates are added and removed in the Player's squad view.";
        // The group to take the member from is only certain when exactly one group places it.
        if (remove.MemberOf.Count != 1)
            return remove.MemberOf.Count == 0 ? "No group places it." : "More than one group places it.";
        var from = remove.MemberOf[0];
        if (to == from)
            return "It is in that group already.";
        if (document.Layout.Entry<MissionGroup164>(to) == null)
            return "Not found.";

        // A base member that is a ground vehicle bound for a convoy follows the vehicle rules. Any
        // other base member must go into a group of structures.
        var into = row switch
        {
            MechRow => HercGroups.WhyNoJoin(document, to),
            FlyerRow => FlyerGroups.WhyNoJoin(document, to),
            _ when IntoConvoy(document, member, to, isGroundVehicle) => VehicleGroups.WhyNoJoin(document, to, isGroundVehicle),
            _ => WhyNoStructureJoin(document, to),
        };
        // A refusal from the target group wins over the check on the emptied group below.
        if (into != null) return into;

        // Taking the last member out removes its group, so a move that would remove a group
        // the mission references is refused.
        if (remove.EmptiedGroups.Any(emptied => emptied.Group == from && emptied.Namers.Any))
            return "It is the last member of its group, which would go with it, and the mission references that group.";
        return null;
    }

    /// <summary>
    /// The one document change behind "Move to...": the member leaves its group, takes a
    /// free slot of the new one, and a base member with no point gets one where it is to
    /// stand. Throws when the refusal says no.
    /// </summary>
    public static MsnEdit Move(
        MissionDocument document, int row, short member, short to, Func<int, bool> isGroundVehicle,
        (int X, int Y, int Z) standAt)
    {
        // The checks run again so that a refused call throws with the same wording WhyNoMove
        // gives.
        if (WhyNoMove(document, row, member, to, isGroundVehicle) is { } why)
            throw new InvalidOperationException(why);

        var remove = RosterDeletion.Check(document, row, member);
        // WhyNoMove has already ensured that exactly one group places the member, so index 0 is
        // its group.
        var from = remove.MemberOf[0];
        var emptied = remove.EmptiedGroups.Any(group => group.Group == from);
        // The slot is found before the change, in the target group as it stands. Because to
        // differs from from, leaving the old group cannot free it.
        var slot = document.FreeMemberSlot(to);
        // A new point is added only for a base member that is not joining a convoy and whose
        // position names no existing point.
        var needsPoint = row == BaseRow
                         && !IntoConvoy(document, member, to, isGroundVehicle)
                         && document.Layout.Entry(PointRow, document.Layout.Entry<BaseRosterEntry62>(member)!.Fields.PositionRef) == null;

        // All steps go into one Change, so the move is a single edit.
        return document.Change(() =>
        {
            // The last member takes its group with it; WhyNoMove has already refused this when the
            // mission references that group.
            if (emptied)
                RosterDeletion.RemoveGroup(document, from);
            else
                document.ClearMember(from, member);

            document.SetField(MsnField.GroupMember(slot), to, member);

            if (needsPoint)
            {
                // The new point is appended to the point row, and its index is then stored as the
                // base's position.
                document.Append(PointRow, new MapPoint22
                {
                    ConditionRef = -1, RandomTableKey = -1, Unk06 = -1,
                    X = standAt.X, Y = standAt.Y, Z = standAt.Z,
                }, out var point);
                document.SetField(MsnField.BasePosition, member, point);
            }
        });
    }

    /// <summary>
    /// Whether the member is a ground vehicle and the group it goes into is a convoy.
    /// </summary>
    private static bool IntoConvoy(
        MissionDocument document, short member, short to, Func<int, bool> isGroundVehicle)
    {
        if (document.Layout.Entry<BaseRosterEntry62>(member)?.Fields is not { } entry
            || !isGroundVehicle((int)entry.TypeIndex))
            return false;
        return VehicleGroups.IsConvoy(document, to, isGroundVehicle);
    }

    /// <summary>
    /// A structure goes into a group of structures other than the player's squad, and only
    /// while that group has a free slot.
    /// </summary>
    private static string? WhyNoStructureJoin(MissionDocument document, short to)
    {
        // MemberKind 2 marks a group of structures, and a negative FreeMemberSlot means the group
        // is full.
        if (to != SquadRoster.Squad(document)
            && document.Layout.Entry<MissionGroup164>(to)?.Fields.MemberKind is 2)
            return document.FreeMemberSlot(to) >= 0
                ? null
                : "It already has 20 members, as many as a group holds.";
        return "It is not a group of structures.";
    }
}
