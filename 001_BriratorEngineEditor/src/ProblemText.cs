/*
 * Builds the sentence a map maker sees for each mission-check finding. Of splits the finding into
 * the check's result and its editor target, then has Who name the subject from the finding's
 * layout row and key. It then picks wording by the kind of check, and for some kinds also by the
 * row referred to or by the found value. Thing and Fewer turn a row number into a noun or a
 * remedy, and MissingCondition words references to missing conditions. A kind with no case here
 * falls back to the message the check carried itself.
 */
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>Turns what the mission check found into words a map maker can act on.</summary>
internal static class ProblemText
{
  /// <summary>
  /// Layout row numbers, with row 0 for the mission's text. The same numbers go to
  /// MissionText.NumberIn, SkipArrayLimits.Cap and ObjectKey, and PropertiesPanel and
  /// RadarSettingField declare the same values for routes, trigger areas and HERCs.
  /// </summary>
  private const int ConditionRow = 1, SettingsRow = 2, PointRow = 6, HeadingRow = 7, RouteRow = 8, AreaRow = 9,
    ActionRow = 10, TimerRow = 11, MechRow = 12, FlyerRow = 13, BaseRow = 14, OrderRow = 15, GroupRow = 16,
    ObjectiveRow = 17;

  /// <summary>
  /// Returns one finished sentence, or several for longer advice. The limit kinds put the numbers
  /// into the text instead of naming a subject: if the cap for a row is 10 and Value is 12, the
  /// text ends "by 2".
  /// </summary>
  public static string Of(EditorFinding finding, MissionNames names, MissionLayout layout)
  {
    // The finding deconstructs into the check's result and the selection it points at, which Who
    // uses only for orders.
    var (item, target) = finding;
    var who = Who(item, target, names, layout);
    // Only this form gets the " (in some versions)" suffix. MissingCondition is given the plain
    // name because it words the versions case itself.
    var named = who + (item.InSomeVersions ? " (in some versions)" : "");
    // In this switch, each guarded arm for a kind comes before that kind's unguarded arm, which
    // then catches every other finding of the kind. Missing references to condition row 1 go to
    // MissingCondition, and the other rows get a noun from Thing.
    return item.Kind switch
    {
      MissionCheckKind.MissingReference when item.RefersTo == ConditionRow => MissingCondition(item, who),
      MissionCheckKind.MissingReference => named + " references a missing " + Thing(item.RefersTo) + ".",

      MissionCheckKind.NoTestTarget => named + " has no target chosen under \"Fires when\", so it tests nothing in the mission: choose one there.",
      MissionCheckKind.MessageWithoutVariable => named + " never sends its message: HQ sends it once for each campaign variable the trigger sets, and it sets none. " +
        "Add one with \"Add...\" > \"Set a campaign variable\", or remove the message.",
      MissionCheckKind.AreaAfterEmptySlot => named + " never tests an area listed after an empty slot: remove that area and add it again.",

      MissionCheckKind.UndeletableStructureReferenced when item.Value == 3 =>
        named + " can never come true: the structure it asks about can't be destroyed.",

      MissionCheckKind.UndeletableStructureReferenced =>
        $"{named} can never come true: the group it asks about holds a structure that can't be destroyed, and a Cybrid group is written off only once every member is destroyed or immobilized.",

      MissionCheckKind.CountLimitExceeded => $"Over maximum {RosterLimits.Noun(item.Row)} limit ({RosterLimits.Cap(item.Row)}) by {item.Value - RosterLimits.Cap(item.Row)}.",
      MissionCheckKind.MissingPoint => named + " has neither a heading nor a first order, so the mission crashes as it loads: give it a first order.",
      MissionCheckKind.UnknownGroupKind => $"{named} is of a kind of group the mission has no case for ({item.Value}): only HERC, flyer and structure groups exist.",
      MissionCheckKind.MissingFirstOrder => named + " has no first order, so the mission crashes once its HERCs start to act: give it a first order.",
      MissionCheckKind.UnknownCriterion => $"{named} asks a test the mission has no case for ({item.Value}), so it answers as the one before it does: choose one under \"What happens\".",
      MissionCheckKind.UnknownSubject => $"{named} has a kind of subject the mission has no case for ({item.Value}), so it answers as the one before it does: choose one under \"Who\".",
      MissionCheckKind.TextTooLong => $"The mission's text runs to {item.Value} lines, and only the first 50 are read: remove lines under \"Text\" in Mission Settings > General.",
      MissionCheckKind.SearchAndDestroyOwnTeam => named + "'s " + MissionText.Ordinal(item.Value + 1) +
        " order is \"Search and destroy\" on its own team, which it never attacks, and it goes after no other enemy: " +
        "choose an enemy under \"Target\", or \"Patrol\" under \"Does\".",
      MissionCheckKind.MembersAbsentInGroup => named + " has no members in the loads where they are absent, which the mission does not handle: " +
        "a win or lose condition, an order or a trigger that asks about the group can crash it or fire by mistake. " +
        "Set \"Present when\" on the group instead of its members.",
      MissionCheckKind.DropPodSeveralMembers => $"{named} arrives by drop pod with {item.Value} members, and the pod brings in only the first: the others come in " +
        "where the mission placed them instead. Keep one member and place each other in a new group with \"Waits on\" set to the same trigger, " +
        "or choose another arrival under \"Arrives\" in the trigger.",
      MissionCheckKind.SkipArrayLimitExceeded when item.Row == RouteRow => $"{named} is over maximum waypoint limit ({SkipArrayLimits.Cap(RouteRow)}) by {item.Value - SkipArrayLimits.Cap(RouteRow)}, so in retail the mission crashes as it loads: remove waypoints.",
      MissionCheckKind.SkipArrayLimitExceeded => $"Over maximum {Thing(item.Row)} limit ({SkipArrayLimits.Cap(item.Row)}) by {item.Value - SkipArrayLimits.Cap(item.Row)}, so in retail the mission crashes as it loads: {Fewer(item.Row)}.",
      MissionCheckKind.MapMarkerLimitExceeded => $"Over maximum map marker limit ({MapMarkerLimits.Cap}) by {item.Value - MapMarkerLimits.Cap}, so in retail the " +
        "mission crashes as it starts: remove HERCs, flyers, structures or vehicles, or waypoints from the route of the squad's first order.",
      MissionCheckKind.ObjectLimitExceeded => $"Over maximum object limit ({ObjectLimits.Cap}) by {item.Value - ObjectLimits.Cap}, so in retail the mission can " +
        "crash soon after it starts: remove HERCs, flyers, structures or vehicles.",

      MissionCheckKind.RefusalWithoutTarget =>
        named + " has no order with a target, and \"Squad target handling\" is " +
        $"\"{SquadTargetHandlingEditor.Label((short)item.Value)}\", so the player can never complete a data link: give " +
        "one of its orders a target under \"Target\", or choose another squad target handling.",

      _ => item.Message
    };
  }

  /// <summary>
  /// Gives the remedy for an exceeded skip-array limit on rows other than routes, which have their
  /// own arm in Of. Any row other than positions or headings falls to trigger areas, so row 9 gives
  /// "remove trigger areas".
  /// </summary>
  private static string Fewer(int row) => row switch
  {
    PointRow => "remove waypoints, trigger areas, or positions of their own from groups and objects",
    HeadingRow => "remove headings of their own from groups and objects",
    _ => "remove trigger areas"
  };

  /// <summary>
  /// The checks run in this order. A condition that depends on a missing one never holds, even when
  /// it exists only in some versions. Next comes the versions case. Rows 8 to 17, from routes
  /// through win or lose conditions, also point to "Present when". For example, a group in row 16
  /// present in every version gets that hint, while a heading in row 7 does not.
  /// </summary>
  private static string MissingCondition(MissionCheckFinding finding, string who)
  {
    if (finding.Row == ConditionRow) return who + " depends on a missing condition, so it never holds.";
    if (finding.InSomeVersions) return who + " has a version that depends on a missing condition, so that version never appears.";
    return finding.Row is >= RouteRow and <= ObjectiveRow
      ? who + " depends on a missing condition, so it never appears: choose another under \"Present when\"."
      : who + " depends on a missing condition, so it never appears.";
  }

  /// <summary>
  /// Names the subject by its row. Routes, trigger areas, triggers and countdowns get their number
  /// from MissionText.NumberIn when it finds one, and a generic phrase otherwise. HERCs, flyers and
  /// structures use their full names unless Key is -1. With -1 no other arm of their row matches,
  /// so they fall to "The mission".
  /// </summary>
  private static string Who(MissionCheckFinding finding, EditorSelection? target, MissionNames names, MissionLayout layout)
  {
    // The key is narrowed to short for the lookups. The -1 tests below read the unnarrowed Key.
    var guid = (short)finding.Key;
    return finding.Row switch
    {
      0 => "A line of the mission's text",
      ConditionRow => $"Condition {guid}",
      SettingsRow => "The mission's settings",
      PointRow => "A position",
      HeadingRow => "A heading",
      RouteRow when MissionText.NumberIn(layout, RouteRow, guid) is { } route => $"Route {route}",
      RouteRow => "A route",
      AreaRow when MissionText.NumberIn(layout, AreaRow, guid) is { } area => $"Trigger area {area}",
      AreaRow => "A trigger area",
      ActionRow when MissionText.NumberIn(layout, ActionRow, guid) is { } action => $"Trigger {action}",
      ActionRow => "A trigger",
      TimerRow when MissionText.NumberIn(layout, TimerRow, guid) is { } timer => $"Countdown {timer}",
      TimerRow => "A countdown",
      MechRow when finding.Key != -1 => names.Object(new ObjectKey(MechRow, guid)).Full,
      FlyerRow when finding.Key != -1 => names.Object(new ObjectKey(FlyerRow, guid)).Full,
      BaseRow when finding.Key != -1 => names.Object(new ObjectKey(BaseRow, guid)).Full,
      OrderRow when target is GroupSelection group => "An order of " + names.GroupInSentence(group.Guid),
      OrderRow => "An order",
      GroupRow => Capitalized(names.GroupInSentence(guid)),
      ObjectiveRow => layout.Objectives.FirstOrDefault(found => found.Index == finding.Key)
        is { } objective
          ? (objective.Fields.Required == 1 ? "Win condition" : "Lose condition") + " " + names.Objective(objective).Number
          : "A win or lose condition",
      _ => "The mission"
    };
  }

  /// <summary>
  /// Gives the noun for a referenced row. A null row, the condition row and any unknown row all
  /// read as "target".
  /// </summary>
  private static string Thing(int? row) => row switch
  {
    PointRow => "position",
    HeadingRow => "heading",
    RouteRow => "route",
    AreaRow => "trigger area",
    ActionRow => "trigger",
    TimerRow => "countdown",
    MechRow => "HERC",
    FlyerRow => "flyer",
    BaseRow => "structure",
    OrderRow => "order",
    GroupRow => "group",
    _ => "target"
  };

  /// <summary>
  /// An empty string comes back as it is, so text[0] is never read past its end. Otherwise the
  /// first character is upper-cased so a group name worded for mid-sentence can open one.
  /// </summary>
  private static string Capitalized(string text) =>
    text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
