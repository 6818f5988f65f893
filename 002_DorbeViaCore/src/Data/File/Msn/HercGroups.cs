namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Enemy HERC groups: the roster records (row 12) a HERC group's members are, the group
/// around them, and the orders it is given.
/// </summary>
public static class HercGroups
{
    /// <summary>The first cybrid type.</summary>
    public const int FirstCybridType = 9;

    /// <summary>The last slot a HERC group has a place for a member in.</summary>
    public const int LastJoinSlot = 7;

    private const int MechRow = 12;
    private const short MechRoster = 0;

    public const short SearchDestroy = 0;
    public const short GroupSubject = 0;

    private const short AiRadarActive = 1;
    private const short AiCruiseSpeed = 0;
    private const short StartingCondition = 100;
    private const short Constant2 = 2;

    public static bool IsCybrid(int type) => type >= FirstCybridType;

    /// <summary>A cybrid type's stock weapons and ammo, copied; null for a type with none.</summary>
    public static (short[] Weapons, short[] Ammo)? CybridFit(int type)
        => !CybridFits.TryGetValue(type, out var fit) ? null : ((short[])fit.Weapons.Clone(), (short[])fit.Ammo.Clone());

    /// <summary>A fresh roster record of the given type, weapons and ammo.</summary>
    public static MechRosterEntry144 Machine(short type, short[] weapons, short[] ammo) => new()
    {
        GUID = -1, ConditionRef = -1, RandomTableKey = -1, CompoundConditionPartner = -1,
        AiRadarActive = AiRadarActive, AiCruiseSpeed = AiCruiseSpeed, DeadZone = new short[18],
        TypeIndex = type, WeaponRefs = weapons, PositionRef = -1, HeadingRef = -1, PairCount = 0,
        OutOfActionReport = NewGroups.Unset(20), WeaponSecondary = ammo, Constant2 = Constant2,
        EngagementActionRef = -1, DefeatActionRef = -1, StartingCondition = StartingCondition,
    };

    /// <summary>
    /// There must be room for one more row-12 record.
    /// </summary>
    public static string? WhyNoAdd(MissionDocument document)
        => RosterLimits.WhyNoRoom(document.Layout, MechRow, 1);

    /// <summary>Adds a one-machine enemy group: the record, its position and its heading, and
    /// the group around it. One edit.
    /// <paramref name="mech"/> is the new record, <paramref name="group"/> the group's.</summary>
    public static MsnEdit Create(MissionDocument document, MechRosterEntry144 herc, short side,
        int x, int y, out short mech, out short group)
    {
        // Room is checked before anything is written, so a refused create leaves the document
        // unchanged.
        if (WhyNoAdd(document) is { } why) throw new InvalidOperationException(why);
        return NewGroups.Create(document, MechRow, herc, MechRoster, side, x, y, out mech, out group);
    }

    /// <summary>Why a HERC can be added to a group, or null where it can be. Squadmates are
    /// added through the roster (<see cref="SquadRoster"/>); this path is for the enemy HERC
    /// groups.</summary>
    public static string? WhyNoJoin(MissionDocument document, short group)
    {
        // The -1 guard stops an ungrouped -1 from matching the Squad result of -1 in a mission
        // with no squad.
        if (group != -1 && group == SquadRoster.Squad(document))
            return "Squadmates are added with Add a squadmate in the Player's squad view: click Player's squad under Groups in the Mission panel.";
        // Slots 0 to 7 give eight places.
        return NewGroups.WhyNoJoin(document, group, MechRoster, LastJoinSlot,
            "It is not a HERC group.",
            $"Its formation has places for {LastJoinSlot + 1} HERCs, and each is taken.");
    }

    /// <summary>Adds the HERC to the group in the group's next free slot, one edit.</summary>
    public static MsnEdit Join(MissionDocument document, short group, MechRosterEntry144 herc, out short mech)
    {
        // Room and slot are both checked before any edit opens.
        if (WhyNoAdd(document) is { } why) throw new InvalidOperationException(why);
        if (WhyNoJoin(document, group) is { } why2) throw new InvalidOperationException(why2);
        return NewGroups.Join(document, MechRow, group, herc, out mech);
    }

    /// <summary>Why a HERC can be put in the group's given slot, or null where it can.</summary>
    public static string? WhyNoJoinSlot(MissionDocument document, short group, int slot)
    {
        if (group != -1 && group == SquadRoster.Squad(document))
            return "Squadmates are added with Add a squadmate in the Player's squad view: click Player's squad under Groups in the Mission panel.";
        return NewGroups.WhyNoJoinSlot(document, group, slot, MechRoster, LastJoinSlot,
            "It is not a HERC group.",
            $"Its formation has places for {LastJoinSlot + 1} HERCs.");
    }

    /// <summary>Puts the HERC in the group's given slot, one edit.</summary>
    public static MsnEdit JoinSlot(MissionDocument document, short group, int slot, MechRosterEntry144 herc, out short mech)
    {
        if (WhyNoAdd(document) is { } why) throw new InvalidOperationException(why);
        if (WhyNoJoinSlot(document, group, slot) is { } why2) throw new InvalidOperationException(why2);
        return NewGroups.Join(document, MechRow, group, slot, herc, out mech);
    }

    /// <summary>A fresh order: the verb, the route, and the subject with its kind (-1 where the
    /// kind is -1).</summary>
    public static MissionOrder22 Order(short verb, short route, short subjectKind, short subject) => new()
    {
        GUID = -1, ConditionRef = -1, RandomTableKey = -1, CompoundConditionPartner = -1,
        Verb = verb, FormationId = 0, PointRef = -1, RouteRef = route,
        SubjectKind = subjectKind, SubjectRef = subjectKind == -1 ? (short)-1 : subject,
        ActionRef = -1,
    };

    /// <summary>
    /// Types 9 to 20 have fits; CybridFit returns null for any other type. Type 16 has ten unset
    /// weapon slots.
    /// </summary>
    private static readonly Dictionary<int, (short[] Weapons, short[] Ammo)> CybridFits = new()
    {
        [9] = (Fit(6, 0, 6), Filler()), [10] = (Fit(6, 3, 6), Filler()),
        [11] = (Fit(3, 3, 10, 10, 0), Filler()), [12] = (Fit(8, 1, 1, 8), Filler()),
        [13] = (Fit(10, 0, 0, 3, 3, 15, 15), Ammo(5, 5, 5, 5, 5, 1, 1)),
        [14] = (Fit(10, 0, 0, 3, 3, 15, 15, 3), Ammo(5, 5, 5, 5, 5, 1, 1, 5)),
        [15] = (Fit(19), Filler()), [16] = (Fit(), Filler()),
        [17] = (Fit(0, 0, 0, 3, 3, 15, 15, 3), Filler()), [18] = (Fit(3, 3, 0, 0, 0, 3, 23, 3), Filler()),
        [19] = (Fit(5, 5, 5, 0, 0), Filler()),
        [20] = (Fit(5, 5, 5, 10, 10, 0, 0, 0), Filler()),
    };

    /// <summary>
    /// Listed weapons fill from slot 0 and the rest stay unset. Fit(6, 0, 6) gives 6, 0, 6, then
    /// seven unset. More than ten weapons makes CopyTo throw.
    /// </summary>
    private static short[] Fit(params short[] weapons)
    {
        var fit = NewGroups.Unset(10);
        weapons.CopyTo(fit, 0);
        return fit;
    }

    /// <summary>
    /// Listed ammo types fill from slot 0 and the rest keep 5.
    /// </summary>
    private static short[] Ammo(params short[] types)
    {
        var fit = Filler();
        types.CopyTo(fit, 0);
        return fit;
    }

    /// <summary>
    /// Ten slots, the same length as Fit, so weapons and ammo line up by slot.
    /// </summary>
    private static short[] Filler() => Enumerable.Repeat((short)5, 10).ToArray();
}
