namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Builds a new group and adds members to groups that already exist.
///
/// A new group is a route, an order for its leader and a group record that draws them
/// together with its first member. A cybrid group's first order hunts the player's squad.
/// A player-side group gets an order with no subject.
/// </summary>
internal static class NewGroups
{
    // The rows a new group's order and the group itself are appended to.
    private const int OrderRow = 15;
    private const int GroupRow = 16;

    // A group's formation, and the value a new group's PaintsGround field gets.
    internal const short Formation = 0;
    internal const short PaintsGround = 1;

    private const short MapShown = -1;

    // The side a group placed against the player fights for.
    internal const short CybridSide = 1;

    /// <summary>
    /// Picks the first order from the side and then builds the group. A cybrid group in a mission
    /// with no squad throws here before anything is appended.
    /// </summary>
    internal static MsnEdit Create(MissionDocument document, int row, MapObject member,
        short memberKind, short side, int x, int y,
        out short memberGuid, out short groupGuid)
    {
        // The order is chosen before document.Change is entered, so a failed lookup leaves the
        // mission untouched.
        var (verb, subjectKind, subject) = FirstOrder(document, side);
        return Create(document, row, member, memberKind, side, x, y, verb, subjectKind,
            subject, PaintsGround, out memberGuid, out groupGuid);
    }

    // The first order of a new group. A player-side group gets verb 3 with no subject.
    // A cybrid group gets verb 0 and hunts the player's squad (group 0).
    internal static (short Verb, short SubjectKind, short Subject) FirstOrder(
        MissionDocument document, short side)
    {
        // Every side other than CybridSide is treated as the player's side, so side 0 or any other
        // value gets verb 3 with no subject.
        if (side != CybridSide)
            return (3, -1, -1);
        short squad = SquadRoster.Squad(document);
        if (squad == MissionLayout.Unset)
            throw new InvalidOperationException(
                "The mission has no group 0, the player's squad, for the new group to hunt.");
        return (0, 0, squad);
    }

    // Appends a one-point route at (x, y), the group's order, the member and the group.
    internal static MsnEdit Create(MissionDocument document, int row, MapObject member,
        short memberKind, short side, int x, int y, short verb, short subjectKind,
        short subject, short paintsGround, out short memberGuid, out short groupGuid)
    {
        // The out parameters cannot be used inside the lambda, so the GUIDs are caught in locals
        // and copied out once Change returns.
        short added = MissionLayout.Unset, made = MissionLayout.Unset;
        MsnEdit edit = document.Change(() =>
        {
            // The append order matters because each step needs the GUID the one before returned.
            // The order refers to the route, and the group refers to the order and the member.
            short route = RouteEditing.Append(document, [(x, y)], false);
            document.Append(OrderRow, HercGroups.Order(
                verb, route, subjectKind, subject), out short order);
            // The member goes into the caller's row, and the group's MemberKind must name that
            // same kind.
            document.Append(row, member, out added);
            document.Append(GroupRow, Group(memberKind, added, route, order, side,
                paintsGround), out made);
        });
        memberGuid = added;
        groupGuid = made;
        return edit;
    }

    // The reason a member of this kind cannot be put to a group: the group takes another
    // kind of member, or it has no free place up to the last slot.
    internal static string? WhyNoJoin(MissionDocument document, short group,
        short memberKind, int lastSlot, string notKind, string full)
    {
        // A group that is not in the mission gives null here. Null never equals a member kind, so
        // the caller gets notKind rather than an exception.
        short? holds = document.Layout.Entry<MissionGroup164>(group)?.Fields.MemberKind;
        if (holds != memberKind)
            return notKind;
        int slot = document.FreeMemberSlot(group);
        // A negative slot means there is no free place at all. A free place past lastSlot also
        // counts as full: with lastSlot 3, a first free place of 4 returns full.
        return slot >= 0 && slot <= lastSlot ? null : full;
    }

    // The reason a member of this kind cannot be put in the given place: the group takes
    // another kind, the place is out of range, or it is already taken.
    internal static string? WhyNoJoinSlot(MissionDocument document, short group,
        int slot, short memberKind, int lastSlot, string notKind, string past)
    {
        short? holds = document.Layout.Entry<MissionGroup164>(group)?.Fields.MemberKind;
        if (holds != memberKind)
            return notKind;
        if (slot < 0 || slot > lastSlot)
            return past;
        // A taken place always reports this fixed text, not one the caller passes in.
        return document.MemberSlotFree(group, slot)
            ? null
            : "Another version of the mission has a member in this place.";
    }

    // Adds the member in the group's first free place.
    internal static MsnEdit Join(MissionDocument document, int row, short group,
        MapObject member, out short memberGuid) =>
        Join(document, row, group, document.FreeMemberSlot(group), member, out memberGuid);

    // Adds the member in a named place, which has been checked free (WhyNoJoinSlot).
    internal static MsnEdit Join(MissionDocument document, int row, short group, int slot,
        MapObject member, out short memberGuid)
    {
        short added = MissionLayout.Unset;
        MsnEdit edit = document.Change(() =>
        {
            document.Append(row, member, out added);
            // The member is appended first so that its new GUID exists before the group's place is
            // pointed at it.
            document.SetField(MsnField.GroupMember(slot), group, added);
        });
        memberGuid = added;
        return edit;
    }

    /// <summary>
    /// Fills the fixed-length reference arrays with unset values. A group has 20 member places, 10
    /// order places and 20 report entries, and a new group fills only the first member and the
    /// first order.
    /// </summary>
    internal static short[] Unset(int count) =>
        Enumerable.Repeat(MissionLayout.Unset, count).ToArray();

    // The group itself: who is in it, its route, its order, and which side it is on.
    private static MissionGroup164 Group(short memberKind, short member, short route,
        short order, short side, short paintsGround) => new()
    {
        ConditionRef = MissionLayout.Unset,
        CompoundConditionPartner = MissionLayout.Unset,
        PaintsGround = paintsGround,
        NearConstant = 0,
        DeadZone = new short[18],
        MemberKind = memberKind,
        FormationId = Formation,
        PositionRef = MissionLayout.Unset,
        HeadingRef = MissionLayout.Unset,
        RouteRef = route,
        MemberRefs = [member, .. Unset(19)],
        OrderRefs = [order, .. Unset(9)],
        Side = side,
        DeploymentActionRef = MissionLayout.Unset,
        PairCount = 0,
        OutOfActionReport = Unset(20),
        MapShown = MissionLayout.Unset,
    };
}
