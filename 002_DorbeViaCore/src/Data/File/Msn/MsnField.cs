using System;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One editable mission-record field.
/// </summary>
/// <remarks>
/// A field is the row and the word within the record, the value that means unset for it, and the accessor that reads and writes
/// it.
/// </remarks>
public sealed class MsnField
{
    /// <summary>
    /// Each accessor casts the record to the concrete type of its row, so Get or Set on a record
    /// from another row throws InvalidCastException. The slot is captured in the lambda and not
    /// checked when the field is built; a slot past the record's array fails only when Get or Set
    /// indexes it.
    /// </summary>
    private readonly Func<MapObject, short> _get;
    /// <summary>
    /// The setter writes into the record it is given; nothing is copied, so a caller that must keep
    /// the original record has to copy it first, for example with MsnRows.CopyRecord.
    /// </summary>
    private readonly Action<MapObject, short> _set;

    /// <summary>
    /// The field's record row in the mission file.
    /// </summary>
    public int Row { get; }

    /// <summary>
    /// The field's word within its record.
    /// </summary>
    public int Word { get; }

    /// <summary>
    /// The value that means unset.
    /// </summary>
    public short Unset { get; }

    /// <summary>
    /// A mech's weapon system in that slot.
    /// </summary>
    public static MsnField MechWeapon(int slot) => new MsnField(row: 12, word: 25 + slot,
        get: record => ((MechRosterEntry144) record).WeaponRefs[slot],
        set: (record, value) => ((MechRosterEntry144) record).WeaponRefs[slot] = value);

    /// <summary>
    /// A mech's ammunition feed in that slot.
    /// </summary>
    public static MsnField MechAmmo(int slot) => new MsnField(row: 12, word: 58 + slot,
        get: record => ((MechRosterEntry144) record).WeaponSecondary[slot],
        set: (record, value) => ((MechRosterEntry144) record).WeaponSecondary[slot] = value);

    /// <summary>
    /// A group's member in that slot.
    /// </summary>
    public static MsnField GroupMember(int slot) => new MsnField(row: 16, word: 28 + slot,
        get: record => ((MissionGroup164) record).MemberRefs[slot],
        set: (record, value) => ((MissionGroup164) record).MemberRefs[slot] = value);

    /// <summary>
    /// A group's order in that slot.
    /// </summary>
    public static MsnField GroupOrder(int slot) => new MsnField(row: 16, word: 48 + slot,
        get: record => ((MissionGroup164) record).OrderRefs[slot],
        set: (record, value) => ((MissionGroup164) record).OrderRefs[slot] = value);

    /// <summary>
    /// An action's trigger area in that slot.
    /// </summary>
    public static MsnField ActionArea(int slot) => new MsnField(row: 10, word: 5 + slot,
        get: record => ((MissionAction82) record).AreaRefs[slot],
        set: (record, value) => ((MissionAction82) record).AreaRefs[slot] = value);

    /// <summary>
    /// An action's counter in that slot of the action-counter trigger.
    /// </summary>
    public static MsnField ActionCounter(int slot) => new MsnField(row: 10, word: 14 + slot * 2,
        get: record => ((MissionAction82) record).CounterPairs[slot * 2],
        set: (record, value) => ((MissionAction82) record).CounterPairs[slot * 2] = value);

    /// <summary>
    /// The operator of the condition-counter trigger's comparison, read against the counter the same slot names.
    /// </summary>
    public static MsnField ActionCounterOp(int slot) => new MsnField(row: 10, word: 14 + slot * 2 + 1,
        get: record => ((MissionAction82) record).CounterPairs[slot * 2 + 1],
        set: (record, value) => ((MissionAction82) record).CounterPairs[slot * 2 + 1] = value);

    /// <summary>
    /// The action a timer fires on that tick.
    /// </summary>
    public static MsnField TimerFired(int slot) => new MsnField(row: 11, word: 5 + slot,
        get: record => ((ActionTimer30) record).SequenceRefs[slot],
        set: (record, value) => ((ActionTimer30) record).SequenceRefs[slot] = value);

    /// <summary>
    /// The engagement or destruction action of a roster entry's row.
    /// </summary>
    public static MsnField RosterAction(int row, bool defeated) => row switch
    {
        12 when defeated => new MsnField(row: 12, word: 70,
            get: record => ((MechRosterEntry144) record).DefeatActionRef,
            set: (record, value) => ((MechRosterEntry144) record).DefeatActionRef = value),
        12 => new MsnField(row: 12, word: 69,
            get: record => ((MechRosterEntry144) record).EngagementActionRef,
            set: (record, value) => ((MechRosterEntry144) record).EngagementActionRef = value),
        13 when defeated => new MsnField(row: 13, word: 49,
            get: record => ((FlyerRosterEntry102) record).DefeatActionRef,
            set: (record, value) => ((FlyerRosterEntry102) record).DefeatActionRef = value),
        13 => new MsnField(row: 13, word: 48,
            get: record => ((FlyerRosterEntry102) record).EngagementActionRef,
            set: (record, value) => ((FlyerRosterEntry102) record).EngagementActionRef = value),
        14 when defeated => new MsnField(row: 14, word: 29,
            get: record => ((BaseRosterEntry62) record).DefeatActionRef,
            set: (record, value) => ((BaseRosterEntry62) record).DefeatActionRef = value),
        14 => new MsnField(row: 14, word: 28,
            get: record => ((BaseRosterEntry62) record).EngagementActionRef,
            set: (record, value) => ((BaseRosterEntry62) record).EngagementActionRef = value),
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters.")
    };

    /// <summary>
    /// The equipment type a roster entry places.
    /// </summary>
    public static MsnField RosterType(int row) => row switch
    {
        12 => MechType,
        13 => FlyerType,
        14 => BaseType,
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters."),
    };

    /// <summary>
    /// The position a roster entry sits at.
    /// </summary>
    public static MsnField RosterPosition(int row) => row switch
    {
        12 => MechPosition,
        13 => FlyerPosition,
        14 => BasePosition,
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters."),
    };

    /// <summary>
    /// The heading a roster entry faces.
    /// </summary>
    public static MsnField RosterHeading(int row) => row switch
    {
        12 => new MsnField(row: 12, word: 36,
            get: record => ((MechRosterEntry144) record).HeadingRef,
            set: (record, value) => ((MechRosterEntry144) record).HeadingRef = value),
        13 => new MsnField(row: 13, word: 25,
            get: record => ((FlyerRosterEntry102) record).HeadingRef,
            set: (record, value) => ((FlyerRosterEntry102) record).HeadingRef = value),
        14 => new MsnField(row: 14, word: 6,
            get: record => ((BaseRosterEntry62) record).HeadingRef,
            set: (record, value) => ((BaseRosterEntry62) record).HeadingRef = value),
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters."),
    };

    /// <summary>
    /// The thing that has to be true for a roster entry to be there.
    /// </summary>
    public static MsnField StartingCondition(int row) => row switch
    {
        12 => new MsnField(row: 12, word: 71,
            get: record => ((MechRosterEntry144) record).StartingCondition,
            set: (record, value) => ((MechRosterEntry144) record).StartingCondition = value),
        14 => new MsnField(row: 14, word: 30,
            get: record => ((BaseRosterEntry62) record).StartingCondition,
            set: (record, value) => ((BaseRosterEntry62) record).StartingCondition = value),
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 and 14 carry a starting condition."),
    };

    /// <summary>
    /// The position a roster mech sits at.
    /// </summary>
    public static MsnField MechPosition { get; } = new MsnField(row: 12, word: 35,
        get: record => ((MechRosterEntry144) record).PositionRef,
        set: (record, value) => ((MechRosterEntry144) record).PositionRef = value);

    /// <summary>
    /// The position a roster flyer sits at.
    /// </summary>
    public static MsnField FlyerPosition { get; } = new MsnField(row: 13, word: 24,
        get: record => ((FlyerRosterEntry102) record).PositionRef,
        set: (record, value) => ((FlyerRosterEntry102) record).PositionRef = value);

    /// <summary>
    /// The position a base sits at.
    /// </summary>
    public static MsnField BasePosition { get; } = new MsnField(row: 14, word: 5,
        get: record => ((BaseRosterEntry62) record).PositionRef,
        set: (record, value) => ((BaseRosterEntry62) record).PositionRef = value);

    /// <summary>
    /// The mech a roster mech places.
    /// </summary>
    public static MsnField MechType { get; } = new MsnField(row: 12, word: 24,
        get: record => ((MechRosterEntry144) record).TypeIndex,
        set: (record, value) => ((MechRosterEntry144) record).TypeIndex = value);

    /// <summary>
    /// The flyer a roster entry places.
    /// </summary>
    public static MsnField FlyerType { get; } = new MsnField(row: 13, word: 26,
        get: record => ((FlyerRosterEntry102) record).TypeIndex,
        set: (record, value) => ((FlyerRosterEntry102) record).TypeIndex = value);

    /// <summary>
    /// The base a base row places.
    /// </summary>
    public static MsnField BaseType { get; } = new MsnField(row: 14, word: 4,
        get: record => ((BaseRosterEntry62) record).TypeIndex,
        set: (record, value) => ((BaseRosterEntry62) record).TypeIndex = value);

    /// <summary>
    /// Whether a roster mech's AI radar is active.
    /// </summary>
    public static MsnField MechRadar { get; } = new MsnField(row: 12, word: 4,
        get: record => ((MechRosterEntry144) record).AiRadarActive,
        set: (record, value) => ((MechRosterEntry144) record).AiRadarActive = value);

    /// <summary>
    /// The position a group moves to.
    /// </summary>
    public static MsnField GroupPosition { get; } = new MsnField(row: 16, word: 25,
        get: record => ((MissionGroup164) record).PositionRef,
        set: (record, value) => ((MissionGroup164) record).PositionRef = value);

    /// <summary>
    /// The course a group follows.
    /// </summary>
    public static MsnField GroupRoute { get; } = new MsnField(row: 16, word: 27,
        get: record => ((MissionGroup164) record).RouteRef,
        set: (record, value) => ((MissionGroup164) record).RouteRef = value);

    /// <summary>
    /// The heading a group faces.
    /// </summary>
    public static MsnField GroupHeading { get; } = new MsnField(row: 16, word: 26,
        get: record => ((MissionGroup164) record).HeadingRef,
        set: (record, value) => ((MissionGroup164) record).HeadingRef = value);

    /// <summary>
    /// The side a group fights for.
    /// </summary>
    public static MsnField GroupSide { get; } = new MsnField(row: 16, word: 58,
        get: record => ((MissionGroup164) record).Side,
        set: (record, value) => ((MissionGroup164) record).Side = value);

    /// <summary>
    /// Whether a group paints the ground.
    /// </summary>
    public static MsnField GroupPaintsGround { get; } = new MsnField(row: 16, word: 3,
        get: record => ((MissionGroup164) record).PaintsGround,
        set: (record, value) => ((MissionGroup164) record).PaintsGround = value);

    /// <summary>
    /// The formation a group opens in.
    /// </summary>
    public static MsnField GroupFormation { get; } = new MsnField(row: 16, word: 24,
        get: record => ((MissionGroup164) record).FormationId,
        set: (record, value) => ((MissionGroup164) record).FormationId = value);

    /// <summary>
    /// The verb an order gives.
    /// </summary>
    public static MsnField OrderVerb { get; } = new MsnField(row: 15, word: 4,
        get: record => ((MissionOrder22) record).Verb,
        set: (record, value) => ((MissionOrder22) record).Verb = value);

    /// <summary>
    /// The course an order names.
    /// </summary>
    public static MsnField OrderRoute { get; } = new MsnField(row: 15, word: 7,
        get: record => ((MissionOrder22) record).RouteRef,
        set: (record, value) => ((MissionOrder22) record).RouteRef = value);

    /// <summary>
    /// What an order's parameter names.
    /// </summary>
    public static MsnField OrderSubjectKind { get; } = new MsnField(row: 15, word: 8,
        get: record => ((MissionOrder22) record).SubjectKind,
        set: (record, value) => ((MissionOrder22) record).SubjectKind = value);

    /// <summary>
    /// The subject an order's parameter names.
    /// </summary>
    public static MsnField OrderSubject { get; } = new MsnField(row: 15, word: 9,
        get: record => ((MissionOrder22) record).SubjectRef,
        set: (record, value) => ((MissionOrder22) record).SubjectRef = value);

    /// <summary>
    /// The action an order runs.
    /// </summary>
    public static MsnField OrderAction { get; } = new MsnField(row: 15, word: 10,
        get: record => ((MissionOrder22) record).ActionRef,
        set: (record, value) => ((MissionOrder22) record).ActionRef = value);

    /// <summary>
    /// The action that places a group.
    /// </summary>
    public static MsnField GroupDeployment { get; } = new MsnField(row: 16, word: 59,
        get: record => ((MissionGroup164) record).DeploymentActionRef,
        set: (record, value) => ((MissionGroup164) record).DeploymentActionRef = value);

    /// <summary>
    /// The kind of condition an action evaluates.
    /// </summary>
    public static MsnField ActionType { get; } = new MsnField(row: 10, word: 3,
        get: record => ((MissionAction82) record).Type,
        set: (record, value) => ((MissionAction82) record).Type = value);

    /// <summary>
    /// The verb an action carries.
    /// </summary>
    public static MsnField ActionVerb { get; } = new MsnField(row: 10, word: 4,
        get: record => ((MissionAction82) record).Verb,
        set: (record, value) => ((MissionAction82) record).Verb = value);

    /// <summary>
    /// The sentence a give-mission action delivers.
    /// </summary>
    public static MsnField ActionMessage { get; } = new MsnField(row: 10, word: 39,
        get: record => ((MissionAction82) record).MessageId,
        set: (record, value) => ((MissionAction82) record).MessageId = value);

    /// <summary>
    /// The target an action names.
    /// </summary>
    public static MsnField ActionTarget { get; } = new MsnField(row: 10, word: 40,
        get: record => ((MissionAction82) record).TargetRef,
        set: (record, value) => ((MissionAction82) record).TargetRef = value);

    /// <summary>
    /// The action a timer fires first.
    /// </summary>
    public static MsnField TimerStart { get; } = new MsnField(row: 11, word: 3,
        get: record => ((ActionTimer30) record).PrimaryActionRef,
        set: (record, value) => ((ActionTimer30) record).PrimaryActionRef = value);

    /// <summary>
    /// The delay a timer waits.
    /// </summary>
    public static MsnField TimerDelay { get; } = new MsnField(row: 11, word: 4,
        get: record => ((ActionTimer30) record).Delay,
        set: (record, value) => ((ActionTimer30) record).Delay = value);

    /// <summary>
    /// Row uses the same numbering as MsnRows.Find, so it names the array whose elements the
    /// accessors cast to: 10 actions, 11 timers, 12 mechs, 13 flyers, 14 bases, 15 orders, 16
    /// groups. Word is the offset in the file record and differs from the array index the accessor
    /// uses. For example, MechWeapon(3) is word 28 but reads WeaponRefs[3]. Counter slots take two
    /// words each, counter then operator. So ActionCounter(2) is word 18 reading CounterPairs[4],
    /// and ActionCounterOp(2) is word 19 reading CounterPairs[5]. The static properties are built
    /// once and shared, so RosterType(12) returns the same instance as MechType. The slot and
    /// per-row factories build a new instance on every call. StartingCondition accepts only rows 12
    /// and 14, and row 13 throws.
    /// </summary>
    private MsnField(int row, int word, Func<MapObject, short> get, Action<MapObject, short> set)
    {
        Row = row;
        Word = word;
        // Unset is fixed at construction from row and word alone, so any two fields naming the
        // same row and word share one unset value, whichever factory built them.
        Unset = MergeRules.Unset(row, word);
        _get = get;
        _set = set;
    }

    /// <summary>
    /// Reads the field from a record.
    /// </summary>
    public short Get(MapObject record) => _get(record);

    /// <summary>
    /// Writes the field on a record.
    /// </summary>
    public void Set(MapObject record, short value) => _set(record, value);
}
