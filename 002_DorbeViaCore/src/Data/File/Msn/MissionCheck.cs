/*
 * Entry point and shared rules of the mission check. Run sends every entry of rows 6 through 16
 * through one Checker, then runs the section checks in a fixed order and returns the findings
 * collected. For BriratorOnly layouts the table-size checks are left out. The public helpers
 * compute the group, objective and squad rules that Checker reports, and callers can use them
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

public static partial class MissionCheck
{
  /// <summary>
  /// Row numbers of the layout's record tables; Checker uses these and, in many places, the same
  /// numbers as literals.
  /// </summary>
  private const int ConditionRow = 1;
  private const int SettingsRow = 2;
  private const int PointRow = 6;
  private const int HeadingRow = 7;
  private const int RouteRow = 8;
  private const int AreaRow = 9;
  private const int ActionRow = 10;
  private const int TimerRow = 11;
  private const int MechRow = 12;
  private const int FlyerRow = 13;
  private const int BaseRow = 14;
  private const int OrderRow = 15;
  private const int GroupRow = 16;
  private const int ObjectiveRow = 17;

  // The word of the settings that holds SquadTargetHandling.
  private const int TargetHandlingWord = 3;

  // SquadTargetHandling values that follow a data link.
  private const short DataLink = 3;
  private const short DataLinkAlt = 7;
  private const short WrittenOff = 1;
  private const short CybridSide = 1;
  private const short HumanSide = 0;
  private const short SearchDestroy = 0;
  private const short PodWide = 2;
  private const short PodNarrow = 3;

  public static List<MissionCheckFinding> Run(MissionLayout layout, MissionFile file,
    Func<int, bool>? isInvulnerable = null)
  {
    Checker checker = new(layout, file, isInvulnerable);

    // Covers rows 6 to 16 inclusive; rows 0, 1, 2 and 17 go through Lines, Conditions, Header and
    // Objectives.
    for (int row = PointRow; row <= GroupRow; row++)
      foreach (LayoutEntry entry in layout.Entries(row))
        checker.Entry(entry);

    checker.Groups();
    checker.Objectives();
    checker.Conditions();
    checker.Header();
    checker.DataLinkTarget();
    checker.Lines();

    // The engine's table-size limits are not checked for BriratorOnly layouts.
    if (!layout.BriratorOnly)
    {
      checker.Rosters();
      checker.SkippedBlocks();
      checker.MapMarkers();
      checker.Objects();
    }

    return checker.Findings;
  }

  // An objective asking for a write-off of a structure, or of a group of structures, that cannot be destroyed.
  public static bool NeverWrittenOff(MissionLayout layout, MissionObjective58 objective, Func<int, bool> isInvulnerable)
  {
    // False when the GUID names no row-14 record, so a dangling member never counts as
    // invulnerable.
    bool Invulnerable(short structure) =>
      layout.Entry<BaseRosterEntry62>(structure)?.Fields is { } entry && isInvulnerable(entry.TypeIndex);

    short subject = objective.SubjectRef;
    // Only ConditionCode 1 counts. Kind 0 needs a non-squad group with MemberKind 2 on CybridSide
    // and at least one invulnerable member; kind 3 tests the structure itself.
    return objective.ConditionCode == WrittenOff && objective.SubjectKind switch
    {
      0 => subject != SquadRoster.Squad(layout) &&
        layout.Entry<MissionGroup164>(subject)?.Fields is { MemberKind: 2, Side: CybridSide } group &&
        group.MemberRefs.Any(member => member != -1 && Invulnerable(member)),
      3 => Invulnerable(subject),
      _ => false,
    };
  }

  // The one ConditionRef all of a group's members share, when the group's own presence does not require it.
  public static short? EmptyUnless(MissionLayout layout, short group)
  {
    if (group == SquadRoster.Squad(layout) ||
      layout.Entry(GroupRow, group) is not { } entry ||
      entry.Fields is not MissionGroup164 fields)
    {
      return null;
    }

    if ((fields.MemberKind switch { 0 => MechRow, 1 => FlyerRow, 2 => BaseRow, _ => (int?)null }) is not int row)
      return null;

    MissionFileTransformer codec = new();
    // Takes the distinct word-1 ConditionRefs of members that resolve, skipping -1 and dangling
    // GUIDs. Members on 5, 5, 5 give [5]; members on 5 and 7 give two entries and no rule.
    List<short> conditions = fields.MemberRefs
      .Where(member => member != -1)
      .Select(member => layout.Entry(row, member))
      .OfType<LayoutEntry>()
      .Select(member => codec.Words(member.Fields)[1])
      .Distinct()
      .ToList();

    if (conditions.Count != 1 || conditions[0] == -1)
      return null;

    short rule = conditions[0];

    HashSet<short> required = new();
    // Follows each presence condition along its ConditionRef chain. A false result from
    // required.Add stops a cycle, and -1 or a missing condition ends the chain.
    foreach (short start in entry.Presence.Conditions)
      for (short cond = start; cond != -1 && required.Add(cond);)
        cond = layout.Condition(cond) is { } next ? next.Fields.ConditionRef : (short)-1;

    return required.Contains(rule) ? null : rule;
  }

  /// <summary>
  /// True when the squad has an order whose SubjectKind maps to a row and whose SubjectRef exists
  /// there; orders are found by GUID through Entry&lt;MissionOrder22&gt;.
  /// </summary>
  public static bool SquadHasOrderTarget(MissionLayout layout)
  {
    MissionGroup164? squad = layout.Entry<MissionGroup164>(SquadRoster.Squad(layout))?.Fields;

    return squad is not null && squad.OrderRefs.Any(order =>
    {
      if (layout.Entry<MissionOrder22>(order)?.Fields is not { } target ||
        SubjectRow(target.SubjectKind) is not { } row ||
        target.SubjectRef == -1)
      {
        return false;
      }

      return layout.Entry(row, target.SubjectRef) is not null;
    });
  }

  /// <summary>
  /// Subject kinds 0 to 3 map to rows 16, 12, 13 and 14; any other kind has no row.
  /// </summary>
  private static int? SubjectRow(short kind) => kind switch
  {
    0 => GroupRow,
    1 => MechRow,
    2 => FlyerRow,
    3 => BaseRow,
    _ => null,
  };
}
