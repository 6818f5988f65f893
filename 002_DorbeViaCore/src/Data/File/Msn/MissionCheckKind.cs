/*
 * Lists the kinds of mission check finding as numbers. The first twenty names count up from 0 to
 * 19 in the order shown. Every later name takes the number of an earlier one, so the two names are
 * one kind.
 */
namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// What a <see cref="MissionCheckFinding"/> is about. The checker and the editor's wording name some
/// kinds differently; those names are the same value.
/// </summary>
public enum MissionCheckKind
{
    MissingRecord,
    MissingTarget,
    MessageNeverSent,
    AreaGap,
    SkipArrayFull,
    Unheaded,
    UnknownMemberKind,
    UnorderedHercs,
    PodGroupOverfull,
    OwnSideTarget,
    EmptyInSomeStates,
    UnknownCondition,
    UnknownSubject,
    NeverWrittenOff,
    DataLinkNoTarget,
    TextTooLong,
    RosterFull,
    MapMarkersFull,
    ObjectsFull,
    WrongRecordByteLength,
    /// <summary>
    /// Each alias takes its partner's number, so MissingReference is 0. Turning such a value into
    /// text may give either name, and a switch cannot list both names.
    /// </summary>
    MissingReference = MissingRecord,
    NoTestTarget = MissingTarget,
    MessageWithoutVariable = MessageNeverSent,
    AreaAfterEmptySlot = AreaGap,
    SkipArrayLimitExceeded = SkipArrayFull,
    MissingPoint = Unheaded,
    UnknownGroupKind = UnknownMemberKind,
    MissingFirstOrder = UnorderedHercs,
    DropPodSeveralMembers = PodGroupOverfull,
    SearchAndDestroyOwnTeam = OwnSideTarget,
    MembersAbsentInGroup = EmptyInSomeStates,
    UnknownCriterion = UnknownCondition,
    UndeletableStructureReferenced = NeverWrittenOff,
    RefusalWithoutTarget = DataLinkNoTarget,
    CountLimitExceeded = RosterFull,
    MapMarkerLimitExceeded = MapMarkersFull,
    /// <summary>
    /// A member added after this line would take 18 + 1 = 19, which WrongRecordByteLength already
    /// has.
    /// </summary>
    ObjectLimitExceeded = ObjectsFull,
}
