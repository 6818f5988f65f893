using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Flyer groups: creating them and adding flyers to their formation.
/// </summary>
public static class FlyerGroups
{
    /// <summary>The last join slot: a group of four is the leader and three joiners.</summary>
    public const int LastJoinSlot = 3;

    private const int FlyerRow = 13;
    private const short FlyerRoster = 1;
    private const short FlagSpanFirst = 1;
    private const short Constant100 = 100;

    /// <summary>
    /// A new flyer of <paramref name="type"/> with every reference unset.
    /// </summary>
    /// <param name="type">The flyer type, by index into the campaign’s flyer list.</param>
    public static FlyerRosterEntry102 Machine(short type) => new()
    {
        GUID = MissionTextEditing.None,
        ConditionRef = MissionTextEditing.None,
        RandomTableKey = MissionTextEditing.None,
        Unk06 = MissionTextEditing.None,
        FlagSpan = [FlagSpanFirst, 0, .. new short[18]],
        PositionRef = MissionTextEditing.None,
        HeadingRef = MissionTextEditing.None,
        TypeIndex = type,
        PairCount = 0,
        OutOfActionReport = NewGroups.Unset(20),
        EngagementActionRef = MissionTextEditing.None,
        DefeatActionRef = MissionTextEditing.None,
        UnkVal_100 = Constant100,
    };

    /// <summary>Why no flyer can be added, or null when one can.</summary>
    public static string? WhyNoAdd(MissionDocument document)
        => RosterLimits.WhyNoRoom(document.Layout, FlyerRow, FlagSpanFirst);

    /// <summary>
    /// Adds a flyer group of <paramref name="flyer"/> on <paramref name="side"/> at the
    /// given position, as one undo step.
    /// </summary>
    public static MsnEdit Create(MissionDocument document, FlyerRosterEntry102 flyer, short side, int x, int y,
        out short guid, out short group)
    {
        // Roster room is checked first, so a full roster never opens an undo step.
        if (WhyNoAdd(document) is { } why) throw new InvalidOperationException(why);
        // FlagSpanFirst is passed along with the flyer, the same value Machine puts in the flyer's
        // first FlagSpan word.
        return NewGroups.Create(document, FlyerRow, flyer, FlagSpanFirst, side, x, y, out guid, out group);
    }

    /// <summary>
    /// Why a flyer cannot join <paramref name="group"/>, or null when it can.
    /// </summary>
    public static string? WhyNoJoin(MissionDocument document, short group)
        => NewGroups.WhyNoJoin(document, group, FlagSpanFirst, LastJoinSlot,
            "It is not a flyer group.", $"Its formation has places for {LastJoinSlot + 1} flyers, and each is taken.");

    /// <summary>Adds a joiner to a flyer group, as one undo step.</summary>
    public static MsnEdit Join(MissionDocument document, short group, FlyerRosterEntry102 flyer, out short guid)
    {
        if (WhyNoAdd(document) is { } why) throw new InvalidOperationException(why);
        // Room is checked before membership, so a full roster reports that reason even when the
        // group is also full.
        if (WhyNoJoin(document, group) is { } join) throw new InvalidOperationException(join);
        return NewGroups.Join(document, FlyerRow, group, flyer, out guid);
    }

    /// <summary>
    /// Why a joiner cannot take this slot of <paramref name="group"/>, or null when it can.
    /// </summary>
    public static string? WhyNoJoinSlot(MissionDocument document, short group, int slot)
        => NewGroups.WhyNoJoinSlot(document, group, slot, FlagSpanFirst, LastJoinSlot,
            "It is not a flyer group.", $"Its formation has places for {LastJoinSlot + 1} flyers.");

    /// <summary>Adds a flyer into a specific place of <paramref name="group"/>’s formation, as one undo step.</summary>
    public static MsnEdit JoinSlot(MissionDocument document, short group, int slot, FlyerRosterEntry102 flyer,
        out short guid)
    {
        if (WhyNoAdd(document) is { } why) throw new InvalidOperationException(why);
        // The slot is checked against LastJoinSlot, 3, meaning four places counting the leader.
        if (WhyNoJoinSlot(document, group, slot) is { } join) throw new InvalidOperationException(join);
        return NewGroups.Join(document, FlyerRow, group, slot, flyer, out guid);
    }
}
