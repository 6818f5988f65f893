/*
 * Counts, for each counter variable index, how many mission records use it in each way. It walks
 * the mission's conditions, actions, objectives, roster out-of-action reports and settings patches
 * in turn, and treats a null section as empty. Each source passes (variable, use) pairs to the
 * local Add helper, which fills one shared sorted map. Pairs splits flat word arrays into (index,
 * operation) pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>One counter variable's usages within a campaign.</summary>
public sealed record CampaignVariableUse(short Variable, IReadOnlyDictionary<VariableUse, int> Counts);

/// <summary>
///     The counter usage map of one mission file, built in one pass: every table
///     record exposes its counter pairs directly.
/// </summary>
public static class CampaignVariableUses
{
    public static IReadOnlyList<CampaignVariableUse> Of(MissionFile mission)
    {
        // The map is sorted by variable, so the list built at the end comes out in ascending index
        // order.
        var counts = new SortedDictionary<short, Dictionary<VariableUse, int>>();

        foreach (var condition in mission.Conditions ?? Array.Empty<MissionCondition14>())
        {
            // TestCounter: the headline word is the tested counter's index.
            if (condition.Type == 0)
                Add([(condition.FlagIndexOrRangeLower, VariableUse.Tested)]);
        }

        foreach (var action in mission.Actions ?? Array.Empty<MissionAction82>())
        {
            // Operation 5 counts as a clear and 6 as an add; any other operation counts as naming
            // the counter. For example, the pair (12, 5) records TriggerClears for variable 12.
            Add(Pairs(action.CounterPairs).Select(pair => (
                pair.Item1,
                pair.Item2 switch
                {
                    5 => VariableUse.TriggerClears,
                    6 => VariableUse.TriggerAdds,
                    _ => VariableUse.TriggerNames,
                })));
        }

        foreach (var objective in mission.Objectives ?? Array.Empty<MissionObjective58>())
        {
            // A null objective adds nothing. Slots whose CounterRef is -1 are skipped before their
            // operation is mapped.
            Add((objective?.Pairs ?? Array.Empty<CounterPair>()).Where(pair => pair.CounterRef != -1)
                .Select(pair => (
                    pair.CounterRef,
                    pair.Op switch
                    {
                        4 => VariableUse.ObjectiveSets,
                        5 => VariableUse.ObjectiveClears,
                        6 => VariableUse.ObjectiveAdds,
                        7 => VariableUse.ObjectiveSubtracts,
                        _ => VariableUse.ObjectiveNames,
                    })));
        }

        // The "object was out of action" report counter, on every kind of roster entry.
        foreach (short[] report in (mission.Mechs ?? Array.Empty<MechRosterEntry144>()).Select(record => record.OutOfActionReport)
                     .Concat((mission.Flyers ?? Array.Empty<FlyerRosterEntry102>()).Select(record => record.OutOfActionReport))
                     .Concat((mission.Bases ?? Array.Empty<BaseRosterEntry62>()).Select(record => record.OutOfActionReport))
                     .Concat((mission.Groups ?? Array.Empty<MissionGroup164>()).Select(record => record.OutOfActionReport)))
            Add(Pairs(report).Select(pair => (pair.Item1, VariableUse.OutOfFight)));

        // Header flag clears from the settings patches.
        foreach (var patch in mission.SettingsPatches ?? Array.Empty<MissionSettingsPatch>())
            Add(patch.Data.Skip(11).Where(flag => flag != -1).Select(flag => (flag, VariableUse.HeaderClears)));

        return counts.Select(entry => new CampaignVariableUse(entry.Key, entry.Value)).ToList();

        void Add(IEnumerable<(short, VariableUse)> touches)
        {
            // Duplicates are removed within a single call, so a record that lists the same counter
            // and use twice adds only one. For example, an action holding (3, 6) twice raises
            // TriggerAdds for variable 3 by 1.
            foreach (var (variable, use) in touches.Distinct())
            {
                // Only indices 0 through 999 are tallied; all other indices are silently dropped.
                if (variable is < 0 or >= 1000)
                    continue;
                if (!counts.TryGetValue(variable, out var uses))
                    counts[variable] = uses = new Dictionary<VariableUse, int>();
                uses[use] = uses.GetValueOrDefault(use) + 1;
            }
        }
    }

    /// <summary>A record's counter pair list, skipping unused (-1) slots.</summary>
    private static IEnumerable<(short, short)> Pairs(short[] words)
    {
        // Pairs start at even offsets, and a trailing odd word is ignored. For example, a length
        // of 5 yields the pairs at offsets 0 and 2 only.
        for (var index = 0; index + 1 < words.Length; index += 2)
            if (words[index] != -1)
                yield return (words[index], words[index + 1]);
    }
}
