namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// How a mission uses a campaign variable. The picker's names for the uses are the same values.
/// </summary>
public enum VariableUse
{
    Tested,
    TriggerAdds,
    TriggerClears,
    TriggerNames,
    ObjectiveSets,
    ObjectiveClears,
    ObjectiveAdds,
    ObjectiveSubtracts,
    ObjectiveNames,
    OutOfFight,
    HeaderClears,
    Enable = Tested,
    Add = TriggerAdds,
    Clear = TriggerClears,
    TriggerTest = TriggerNames,
    ObjectiveSet = ObjectiveSets,
    ObjectiveClear = ObjectiveClears,
    ObjectiveAdd = ObjectiveAdds,
    ObjectiveDeduct = ObjectiveSubtracts,
    ObjectiveTest = ObjectiveNames,
    Sheet = OutOfFight,
    MissionStart = HeaderClears,
}
