using DorbeVia.Core.Data.File.Msn;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Group orders. A group holds up to ten order slots (row 15 records named from the group's
/// row 16 record), run in slot order; this class reads and edits them.
/// </summary>
public static class GroupOrders
{
    /// <summary>
    /// Ten slots per group; every array from Orders is this long, so slot indices 0 to 9 are always
    /// in range of it.
    /// </summary>
    public const int Slots = 10;

    /// <summary>The verb a squad's new order takes.</summary>
    public const short Patrol = 3;

    private const short Ram = 1,
        Guard = 2, Follow = 6;

    public const short LastVerb = 6;

    private const int
        PointRow = 6,
        HeadingRow = 7,
        RouteRow = 8,
        OrderRow = 15,
        GroupRow = 16;
    private const short MechRoster = 0, FlyerRoster = 1, BaseRoster = 2;

    /// <summary>The group's orders, in the order it runs them, aligned to the 10 slots.
    /// <c>-1</c> in a slot that names no order the mission holds.</summary>
    public static short[] Orders(MissionDocument document, short group)
    {
        // Every slot starts at -1, so a group with no entry, or with fewer than ten refs, reads as
        // empty in the slots its refs don't reach.
        var orders = Enumerable.Repeat((short)-1, Slots).ToArray();
        if (document.Layout.Entry<MissionGroup164>(group) is not { } entry) return orders;
        var refs = entry.Fields.OrderRefs;
        for (var slot = 0; slot < Slots && slot < refs.Length; slot++)
            orders[slot] = document.Layout.Entry(OrderRow, refs[slot]) is null ? (short)-1 : refs[slot];
        return orders;
    }

    /// <summary>How many of the slots hold an order; the group's run of orders is contiguous and
    /// in slot order, with <c>-1</c> after it.</summary>
    public static int Filled(short[] orders)
        => Array.FindLastIndex(orders, order => order != -1) + 1;

    /// <summary>How many slots, over every group, name this order. More than one and the order
    /// is written once for all of them.</summary>
    public static int SlotsNaming(MissionDocument document, short order)
    {
        // -1 stands for no order; counting it would count every empty slot in the mission.
        if (order == -1) return 0;
        // A mission with no group list counts zero.
        var refs = document.Mission.Groups ?? System.Array.Empty<MissionGroup164>();
        // Pairs are (group GUID, slot), so one order in two slots of the same group counts twice,
        // while a repeated pair counts once.
        return refs.SelectMany(record => record.OrderRefs.Select((named, slot) => (record.GUID, named, slot)))
            .Where(entry => entry.named == order).Select(entry => (entry.GUID, entry.slot)).Distinct().Count();
    }

    /// <summary>Whether the order is written once and shared with at least one other slot.</summary>
    public static bool Shared(MissionDocument document, short order)
        => SlotsNaming(document, order) > 1;

    /// <summary>A fresh order for the group, on the route of the group's first order. The squad,
    /// or any group where the mission has no squad, gets a patrol; a convoy group gets the convoy
    /// order; any other group takes its verb and subject from <see cref="NewGroups.FirstOrder"/>
    /// for its side. <paramref name="isGroundVehicle"/> is supplied by the caller.</summary>
    public static MissionOrder22 NewOrder(MissionDocument document, short group,
        System.Func<int, bool> isGroundVehicle)
    {
        var squad = SquadRoster.Squad(document);
        // The route is -1 where the group has no first order or its first order's route is not in
        // the mission.
        var route = RouteOf(document, Orders(document, group)[0]);
        // Where the mission has no squad, every group gets a patrol with no subject.
        if (group == squad || squad == -1) return HercGroups.Order(Patrol, route, -1, -1);
        // Verb 5 is the convoy order.
        if (VehicleGroups.IsConvoy(document, group, isGroundVehicle)) return HercGroups.Order(5, route, -1, -1);
        // A group with no entry passes side -1.
        var (verb, subjectKind, subject) = NewGroups.FirstOrder(document, document.Layout.Entry<MissionGroup164>(group)?.Fields.Side ?? -1);
        return HercGroups.Order(verb, route, subjectKind, subject);
    }

    /// <summary>Whether a verb needs a subject.</summary>
    public static bool NeedsSubject(short verb)
        => verb is 0 or Ram or Follow;

    /// <summary>Why a verb cannot go to a group, or null where it can: a flyer group takes none
    /// of the ram, guard and follow verbs.</summary>
    public static string? WhyNoVerb(MissionDocument document, short group, short verb)
    {
        // Only flyer groups are refused; a group with no entry passes.
        if (verb is Ram or Guard or Follow
            && document.Layout.Entry<MissionGroup164>(group)?.Fields.MemberKind is FlyerRoster)
            return "Not for a flyer group: the game has no flyer behavior for it, and crashes.";
        return null;
    }

    /// <summary>Why a group cannot take this route as its first order, or null where it can.
    /// A group with no point of its own stands on its first order's route, so that route
    /// cannot be -1.</summary>
    public static string? WhyNoFirstRoute(MissionDocument document, short group, short route)
    {
        // Only route -1 is refused, and only where the group's point is missing from row 6.
        // Callers pass RouteOf, which turns a route the mission lacks into -1.
        if (route == -1 && document.Layout.Entry<MissionGroup164>(group) is { } entry
            && document.Layout.Entry(PointRow, entry.Fields.PositionRef) is null)
            return "With no point of its own, the group stands on its first order's route, so that order needs one.";
        return null;
    }

    /// <summary>Why another order can go in the group's next slot, or null where it can: the
    /// group exists and one of its ten slots is free.</summary>
    public static string? WhyNoAdd(MissionDocument document, short group)
    {
        // The group must exist as a row-16 entry, not only as a typed entry.
        if (document.Layout.Entry(GroupRow, group) is null) return $"The mission has no group {group}.";
        var filled = Filled(Orders(document, group));
        if (filled >= Slots) return $"All {Slots} order slots are filled.";
        return filled == 0 ? WhyNoFirstRoute(document, group, -1) : null;
    }

    /// <summary>Appends the order after the group's last and names it in the group's next slot:
    /// one edit, undone as one.</summary>
    public static MsnEdit Add(MissionDocument document, short group, MissionOrder22 order, out short guid)
    {
        if (WhyNoAdd(document, group) is { } why) throw new InvalidOperationException(why);
        // The next slot is the one after the last filled slot. With no orders it is 0, and the new
        // order becomes the first.
        var slot = Filled(Orders(document, group));
        // The new order becomes the first, so its own route is checked.
        if (slot == 0 && WhyNoFirstRoute(document, group, order.RouteRef) is { } why2) throw new InvalidOperationException(why2);
        if (NeedsSubject(order.Verb) && order.SubjectKind == -1)
            throw new InvalidOperationException("That order needs a subject.");
        var added = (short)-1;
        var edit = document.Change(() =>
        {
            // Append comes first so the slot can name the new GUID. Both steps sit in one Change,
            // so undo reverts both.
            document.Append(OrderRow, order, out added);
            document.SetField(MsnField.GroupOrder(slot), group, added);
        });
        // The GUID is assigned inside the Change and read out here.
        guid = added;
        return edit;
    }

    /// <summary>Why the slot's order can be removed, or null where it can: the group has one
    /// there. Where the next slot's order would become the first, its route must pass
    /// <see cref="WhyNoFirstRoute"/>; where it is the group's only order,
    /// <see cref="WhyNeedsFirstOrder"/> decides.</summary>
    public static string? WhyNoRemove(MissionDocument document, short group, int slot)
    {
        var orders = Orders(document, group);
        // The range is checked before indexing, so a slot of -1 or 10 is refused rather than
        // thrown on.
        if (slot < 0 || slot >= Slots || orders[slot] == -1)
            return $"The group has no order {slot + 1}.";
        // With two or more orders, removing slot 0 makes slot 1's order the first, so only that
        // route is checked. Other slots are always removable.
        if (Filled(orders) > 1)
            return slot == 0 ? WhyNoFirstRoute(document, group, RouteOf(document, orders[1])) : null;
        return WhyNeedsFirstOrder(document, group);
    }

    /// <summary>Why a group must keep at least one order, or null where it need not: a group
    /// with no heading, a HERC group with members other than the squad, and a flyer group with
    /// members.</summary>
    public static string? WhyNeedsFirstOrder(MissionDocument document, short group)
    {
        if (document.Layout.Entry<MissionGroup164>(group) is not { } entry) return null;
        var fields = entry.Fields;
        // The member kind picks the roster row of the members. An unknown kind maps to 0 and
        // counts no members.
        var memberRow = fields.MemberKind switch
        {
            MechRoster => 12,
            FlyerRoster => 13,
            BaseRoster => 14,
            _ => 0
        };
        // Only members whose records the layout still holds count.
        var hasMembers = memberRow != 0 && fields.MemberRefs.Any(member => document.Layout.Entry(memberRow, member) is not null);
        var squad = group == SquadRoster.Squad(document);
        // The heading test applies to every group, the squad included.
        if (document.Layout.Entry(HeadingRow, fields.HeadingRef) is not { })
            return "A group with no heading must have at least one order.";
        // The squad is exempt, since its members come from the roster.
        if (fields.MemberKind == MechRoster && hasMembers && !squad) return "A HERC group must have at least one order.";
        if (fields.MemberKind == FlyerRoster && hasMembers) return "A flyer group must have at least one order.";
        return null;
    }

    /// <summary>Removes the group's slot and shifts the rest up, so the run stays contiguous.
    /// Where the first slot goes, the group's own route follows the new first order's route.
    /// Where nothing names the removed order any more, it goes, with the points it leaves
    /// behind.</summary>
    public static MsnEdit Remove(MissionDocument document, short group, int slot)
    {
        if (WhyNoRemove(document, group, slot) is { } why) throw new InvalidOperationException(why);
        var orders = Orders(document, group);
        // Index of the last filled slot; its slot is cleared after the shift.
        var last = Filled(orders) - 1;
        var removed = orders[slot];
        // The own route is read before the change, because FollowFirstRoute may rewrite it.
        var own = OwnRoute(document, group);
        return document.Change(() =>
        {
            // Each later slot shifts down by one. Removing slot 1 of [a, b, c] gives [a, c, -1].
            for (var above = slot; above < last; above++)
                document.SetField(MsnField.GroupOrder(above), group, orders[above + 1]);
            document.SetField(MsnField.GroupOrder(last), group, -1);
            // orders is the snapshot from before the shift, so orders[1] is the order now in slot
            // 0.
            if (slot == 0) FollowFirstRoute(document, group, own, RouteRefOf(document, removed), RouteRefOf(document, orders[1]));
            // This is counted after the slots are rewritten, so zero means no slot of any group
            // names the removed order.
            if (SlotsNaming(document, removed) == 0)
            {
                // The points are read before the record goes, because they cannot be found
                // afterward.
                var points = RosterDeletion.PointsOf(document, OrderRow, removed);
                document.Remove(OrderRow, removed);
                RouteEditing.RemoveLeftBehind(document, points);
            }
        });
    }

    /// <summary>Why the two slots can trade places, or null where they can: both are filled
    /// ones of the group and next to each other. Where either is slot 0, the order that becomes
    /// the first must pass <see cref="WhyNoFirstRoute"/>.</summary>
    public static string? WhyNoMove(MissionDocument document, short group, int slot, int to)
    {
        var orders = Orders(document, group);
        // Only neighboring slots trade places, and both must be filled.
        if (Math.Abs(to - slot) != 1 || slot < 0 || to < 0 || slot >= Slots || to >= Slots
            || orders[slot] == -1 || orders[to] == -1)
            return "There is no order there to trade places with.";
        // This is the order that lands in slot 0.
        if (slot == 0 || to == 0) return WhyNoFirstRoute(document, group, RouteOf(document, orders[slot == 0 ? to : slot]));
        return null;
    }

    /// <summary>Why a route can be set on a slot, or null where it can: where that slot is the
    /// group's first order, <see cref="WhyNoFirstRoute"/> answers; any other slot is clear.</summary>
    public static string? WhyNoRoute(MissionDocument document, short group, int slot, short route)
        => slot == 0 ? WhyNoFirstRoute(document, group, route) : null;

    /// <summary>Trades the two slots' orders; where either is slot 0 the group's own route
    /// follows the new first order's route.</summary>
    public static MsnEdit Move(MissionDocument document, short group, int slot, int to)
    {
        if (WhyNoMove(document, group, slot, to) is { } why) throw new InvalidOperationException(why);
        var orders = Orders(document, group);
        // The own route is read before the swap, which may rewrite it.
        var own = OwnRoute(document, group);
        return document.Change(() =>
        {
            document.SetField(MsnField.GroupOrder(slot), group, orders[to]);
            document.SetField(MsnField.GroupOrder(to), group, orders[slot]);
            if (slot == 0 || to == 0)
                FollowFirstRoute(document, group, own, RouteRefOf(document, orders[0]), RouteRefOf(document, orders[slot == 0 ? to : slot]));
        });
    }

    /// <summary>Sets the slot's verb, sharing the order out first where other slots name it.
    /// A verb that takes a subject gets the squad (a group subject) where the order has none.</summary>
    public static MsnEdit SetVerb(MissionDocument document, short group, int slot, short verb)
    {
        // The uint cast also rejects negative verbs: -1 becomes 4294967295, which is greater than
        // 6.
        if ((uint)verb > LastVerb) throw new ArgumentOutOfRangeException(nameof(verb), verb,
            $"A verb is 0 to {LastVerb}.");
        if (WhyNoVerb(document, group, verb) is { } why) throw new InvalidOperationException(why);
        // This is read before Own may copy the order. An out-of-range slot gives false here and is
        // thrown on by Own inside the change.
        var noSubject = slot is >= 0 and < Slots
            && Order(document, Orders(document, group)[slot]) is { SubjectKind: -1 };
        var squad = SquadRoster.Squad(document);
        // The refusal comes before the Change opens, so nothing is written.
        if (NeedsSubject(verb) && noSubject && squad == -1)
            throw new InvalidOperationException("That order needs a subject, and the mission has no group 0 to give it.");
        return document.Change(() =>
        {
            // Own runs inside the Change, so a copy made for a shared order is undone with the
            // edit.
            var on = Own(document, group, slot);
            document.SetField(MsnField.OrderVerb, on, verb);
            if (NeedsSubject(verb) && noSubject)
            {
                // Kind 0 is a group subject, and the squad is the group given.
                document.SetField(MsnField.OrderSubjectKind, on, 0);
                document.SetField(MsnField.OrderSubject, on, squad);
            }
        });
    }

    /// <summary>Sets the order's route, sharing it out first where other slots name it, and
    /// letting the group's own route follow where it was the first order's route.</summary>
    public static MsnEdit SetRoute(MissionDocument document, short group, int slot, short route)
    {
        if (WhyNoRoute(document, group, slot, route) is { } why) throw new InvalidOperationException(why);
        var own = OwnRoute(document, group);
        // This is the slot's route before the edit, which FollowFirstRoute compares against.
        var before = slot is >= 0 and < Slots ? RouteRefOf(document, Orders(document, group)[slot]) : (short)-1;
        return document.Change(() =>
        {
            document.SetField(MsnField.OrderRoute, Own(document, group, slot), route);
            if (slot == 0) FollowFirstRoute(document, group, own, before, route);
        });
    }

    /// <summary>Where a group's own route said the first order's route, the two move together.</summary>
    private static void FollowFirstRoute(MissionDocument document, short group, short own, short before, short after)
    {
        // The own route follows only where it equaled a set first route. Own 4 with first route 4
        // changed to 9 gives own 9; own 2 stays 2.
        if (before != -1 && own == before && after != before)
            document.SetField(MsnField.GroupRoute, group, after);
    }

    private static short OwnRoute(MissionDocument document, short group)
        => document.Layout.Entry<MissionGroup164>(group)?.Fields.RouteRef ?? -1;

    /// <summary>
    /// Unlike RouteOf, this returns the raw ref even where the mission holds no such route, so
    /// FollowFirstRoute compares the refs as stored.
    /// </summary>
    private static short RouteRefOf(MissionDocument document, short order)
        => Order(document, order) is { } named ? named.RouteRef : (short)-1;

    /// <summary>Sets the order's subject kind and subject, sharing the order out first where
    /// other slots name it. A kind of -1 clears the subject too.</summary>
    public static MsnEdit SetSubject(MissionDocument document, short group, int slot, short kind, short subject)
    {
        // Kind 2 is not accepted.
        if (kind is not (-1 or 0 or 1 or 3))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "A subject is none (-1), a group (0), a HERC (1) or a structure (3).");
        // A subject can't be cleared on an order whose verb needs one.
        if (kind == -1 && slot is >= 0 and < Slots && Order(document, Orders(document, group)[slot]) is { } order && NeedsSubject(order.Verb))
            throw new InvalidOperationException("That order needs a subject.");
        return document.Change(() =>
        {
            var on = Own(document, group, slot);
            document.SetField(MsnField.OrderSubjectKind, on, kind);
            // The subject is stored as -1 with kind -1, so the pair always agree.
            document.SetField(MsnField.OrderSubject, on, kind == -1 ? (short)-1 : subject);
        });
    }

    /// <summary>Sets the order's action, shared out first where other slots name it.</summary>
    public static MsnEdit SetAction(MissionDocument document, short group, int slot, short action)
    {
        // The action is checked before the edit opens.
        ActionWiring.CheckAction(document, action);
        return document.Change(() => document.SetField(MsnField.OrderAction, Own(document, group, slot), action));
    }

    private static MissionOrder22? Order(MissionDocument document, short order)
        => document.Layout.Entry<MissionOrder22>(order)?.Fields;

    /// <summary>An order's route, where the order names one: -1 where it does not, or names one
    /// the mission does not hold.</summary>
    private static short RouteOf(MissionDocument document, short order)
        => Order(document, order) is { } named
            && document.Layout.Entry(RouteRow, named.RouteRef) is not null ? named.RouteRef : (short)-1;

    /// <summary>The slot's order as the group's own to change: the order as is where only this
    /// slot names it, a private copy appended and named in its place where it is shared.</summary>
    internal static short Own(MissionDocument document, short group, int slot)
    {
        var order = slot is >= 0 and < Slots ? Orders(document, group)[slot] : (short)-1;
        if (order == -1) throw new InvalidOperationException($"The group has no order {slot + 1}.");
        // Shared counts slots over every group. An order named by this slot alone is changed in
        // place.
        if (!Shared(document, order)) return order;
        // The copy is named in this slot only, so every other slot keeps the original. All callers
        // here run this inside document.Change, so the copy is undone with the edit.
        document.AppendCopy(OrderRow, order, out var copy);
        document.SetField(MsnField.GroupOrder(slot), group, copy);
        return copy;
    }
}
