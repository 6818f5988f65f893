namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// What a record's word is about, in the order the editor lists them. The editor's names for some
/// aspects are the same value.
/// </summary>
public enum RecordAspect
{
    Type,
    Weapons,
    Guidance,
    Radar,
    Speed,
    Position,
    Heading,
    StartingCondition,
    OutOfFightWrites,
    FiredTriggers,
    Members,
    Orders,
    Formation,
    Route,
    Team,
    WaitsOn,
    OrderKind,
    Target,
    EndsOn,
    BasePad,
    Other,
    Chassis = Type,
    Missiles = Guidance,
    StartingState = StartingCondition,
    Variables = OutOfFightWrites,
    Triggers = FiredTriggers,
    ArrivalTrigger = WaitsOn,
    Order = OrderKind,
    EndingTrigger = EndsOn,
}
