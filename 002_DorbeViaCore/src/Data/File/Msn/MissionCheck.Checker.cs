/*
 * Walks a mission layout and gathers findings about dangling references, rule breaks and table
 * limits into Findings. Run creates one Checker, calls Entry for each entry of rows 6 through 16,
 * then calls the whole-section checks. Every check reports through Ref, Condition or Add, which
 * label the place and drop repeats. For each entry the base record is checked first. Then each
 * variation's record is checked, built either by replacement or by laying the variation's chosen
 * words over the base. Last come pick options merged over those records; findings from variations
 * and options carry some set to true.
 */
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

public static partial class MissionCheck
{
  /// <summary>
  /// State for one Run; a new instance starts with no findings and an empty seen set, so findings
  /// never carry over between runs.
  /// </summary>
  private sealed class Checker
  {
    private MissionLayout _layout;
    private MissionFile _file;
    /// <summary>
    /// Optional test on a structure's TypeIndex; when null, Objectives skips the never-written-off
    /// check.
    /// </summary>
    private System.Func<int, bool>? _isInvulnerable;
    private readonly MissionFileTransformer _codec;
    /// <summary>
    /// Keys of findings already added; the some flag is not part of the key.
    /// </summary>
    private readonly HashSet<(MissionCheckKind, int, int, string)> _seen;
    /// <summary>
    /// GUID of the group SquadRoster names as the squad, read once here; several group checks treat
    /// it apart.
    /// </summary>
    private readonly short _squad;

    public List<MissionCheckFinding> Findings { get; }
    public Checker(MissionLayout layout, MissionFile file, System.Func<int, bool>? isInvulnerable)
    {
      _layout = layout;
      _file = file;
      _isInvulnerable = isInvulnerable;
      _codec = new MissionFileTransformer();
      _seen = new HashSet<(MissionCheckKind, int, int, string)>();
      _squad = SquadRoster.Squad(_layout);
      Findings = new List<MissionCheckFinding>();
    }

    #region Per entry

    /// <summary>
    /// Checks one entry in each state it can take: its base record, every variation's record, and
    /// every option a pick can swap into either of them.
    /// </summary>
    public void Entry(LayoutEntry entry)
    {
      int row = entry.Row;
      short guid = entry.Guid;

      // Word 1 of a record's words is read as its ConditionRef, whatever the row's record type.
      Condition(row, guid, _codec.Words(entry.Fields)[1], "ConditionRef", false);

      Record(row, guid, entry.Fields, some: false);

      foreach (LayoutPick pick in entry.Presence.Picks)
        Options(row, guid, entry.Fields, pick);

      foreach (LayoutVariation variation in entry.Variations)
      {
        Condition(row, guid, variation.Condition, $"record {variation.Record.Index}'s ConditionRef", some: true);

        // When MergeRules.Replaces holds for the row, the variation's fields stand alone;
        // otherwise only the words listed in variation.Words come from the variation, e.g. Words
        // [3, 5] take words 3 and 5 from it and keep every other word from the base.
        MapObject record = MergeRules.Replaces(row) ? variation.Fields : Overlaid(
          row, entry.Fields, variation.Fields, variation.Words);
        Record(row, guid, record, some: true);

        // A variation's pick options are merged over the variation's record, not over the base.
        if (variation.Pick != null)
          Options(row, guid, record, variation.Pick);
      }
    }

    /// <summary>
    /// Skips the pick's first option; each other option's record is read from the file's rows and
    /// merged over under. Options with no record, or whose stored value is not a MapObject, are
    /// passed over without a finding.
    /// </summary>
    private void Options(int row, short guid, MapObject under, LayoutPick pick)
    {
      foreach (LayoutOption option in pick.Options.Skip(1))
      {
        if (option.Record is not { } hit ||
          MsnRows.Get(_file, hit.Row).GetValue(hit.Index) is not MapObject full)
        {
          continue;
        }

        Record(row, guid, WithOption(row, under, full), some: true);
      }
    }

    /// <summary>
    /// Takes under's words, replaces each position listed in words with over's value, and rebuilds
    /// a record of the row's type through the codec. An index past either array's end throws.
    /// </summary>
    private MapObject Overlaid(int row, MapObject under, MapObject over, System.Collections.Generic.IReadOnlyList<int> words)
    {
      short[] values = _codec.Words(under);
      short[] theirs = _codec.Words(over);

      foreach (int w in words)
        values[w] = theirs[w];

      return _codec.Record(row, values);
    }

    /// <summary>
    /// Lays an option over under within each span MergeRules.TemplateCopy gives for the row. For
    /// row 8 span.Count is not used: the result keeps under's words before span.First and takes
    /// every option word from there on. Under of 10 words, option of 14 and First 4 give 4 + 10 =
    /// 14 words. Other rows copy exactly Count words in place and keep under's length.
    /// </summary>
    private MapObject WithOption(int row, MapObject under, MapObject option)
    {
      short[] values = _codec.Words(under);
      short[] theirs = _codec.Words(option);
      foreach (var span in MergeRules.TemplateCopy(row))
      {
        if (row == 8)
        {
          short[] head = values[..span.First], tail = theirs[span.First..];
          values = [.. head, .. tail];
        }
        else
        {
          System.Array.Copy(theirs, span.First, values, span.First, span.Count);
        }
      }
      return _codec.Record(row, values);
    }

    /// <summary>
    /// Dispatches on the record's runtime type and checks each reference against the row it points
    /// into: 6 points, 7 headings, 8 routes, 9 areas, 10 actions, 15 orders. A type not listed adds
    /// nothing.
    /// </summary>
    private void Record(int row, short guid, MapObject fields, bool some)
    {
      switch (fields)
      {
        case WaypointGroup group:
          for (int w = 0; w < group.Waypoints.Length; w++)
            Ref(row, guid, $"Waypoints[{w}]", 6, group.Waypoints[w], some);

          // Waypoints use row 8's cap and the finding is filed under row 8; it comes on top of any
          // missing-record findings for single waypoints.
          int cap = SkipArrayLimits.Cap(8);
          if (group.Waypoints.Length > cap)
          {
            Add(MissionCheckKind.SkipArrayFull, 8, guid, $"Waypoints holds {group.Waypoints.Length}; DBSIM's spawn pass reads {cap}.",
              group.Waypoints.Length, null, some);
          }
          break;

        case TriggerArea12 area:
          Ref(row, guid, "PointRef", 6, area.PointRef, some);

          // Only Shape 0 treats SecondPointOrRadius as a row-6 GUID; other shapes leave it
          // unchecked.
          if (area.Shape == 0)
            Ref(row, guid, "SecondPointOrRadius", 6, area.SecondPointOrRadius, some);
          break;

        case MissionAction82 action:
          Action(guid, action, some);
          break;

        case ActionTimer30 timer:
          Ref(row, guid, "PrimaryActionRef", 10, timer.PrimaryActionRef, some);

          for (int i = 0; i < timer.SequenceRefs.Length; i++)
            Ref(row, guid, $"SequenceRefs[{i}]", 10, timer.SequenceRefs[i], some);
          break;

        case MechRosterEntry144 mech:
          Roster(row, guid, mech.PositionRef, mech.HeadingRef, mech.EngagementActionRef, mech.DefeatActionRef, some);
          break;

        case FlyerRosterEntry102 flyer:
          Roster(row, guid, flyer.PositionRef, flyer.HeadingRef, flyer.EngagementActionRef, flyer.DefeatActionRef, some);
          break;

        case BaseRosterEntry62 structure:
          Roster(row, guid, structure.PositionRef, structure.HeadingRef, structure.EngagementActionRef, structure.DefeatActionRef, some);
          break;

        case MissionOrder22 order:
          Ref(row, guid, "RouteRef", 8, order.RouteRef, some);
          Ref(row, guid, "ActionRef", 10, order.ActionRef, some);

          // SubjectKind -1 skips the subject entirely; any other kind goes to Subject.
          if (order.SubjectKind != -1)
            Subject(row, guid, order.SubjectKind, order.SubjectRef, some);
          break;

        case MissionGroup164 group:
          Group(guid, group, some);
          break;
      }
    }

    /// <summary>
    /// Action findings are always filed under row 10, whatever row the caller had.
    /// </summary>
    private void Action(short guid, MissionAction82 action, bool some)
    {
      for (int a = 0; a < action.AreaRefs.Length; a++)
        Ref(row: 10, guid, $"AreaRefs[{a}]", 9, action.AreaRefs[a], some);

      // TargetBlock returns null for types with no target. The row searched is the block plus 5,
      // e.g. block 7 looks in row 12. TargetRef -1 on such a type is a MissingTarget, not a
      // MissingRecord.
      if (ActionEditing.TargetBlock(action.Type) is { } target)
      {
        if (action.TargetRef == -1)
        {
          Add(MissionCheckKind.MissingTarget, 10, guid, $"type {action.Type} names no target.", action.Type, null, some);
        }
        else
        {
          Ref(row: 10, guid, "TargetRef", target + 5, action.TargetRef, some);
        }
      }

      // CounterPairs is read in pairs, and a pair is armed when its first value is 0 or more. For
      // [-1, 4, 2, 0], pair 0 is unarmed and pair 1 is armed. An odd trailing value falls outside
      // the halved count.
      bool armed = Enumerable.Range(0, action.CounterPairs.Length / 2)
        .Any(pair => action.CounterPairs[pair * 2] >= 0);

      if (action.MessageId > 0 && !armed)
      {
        Add(MissionCheckKind.MessageNeverSent, 10, guid,
          "MessageId is set and no CounterPairs counter is.", 0, null, some);
      }

      // cut is the first slot that is -1 or names no row-9 record; a gap is any existing area
      // after it. [5, -1, 8] gives cut 1 and a finding, while [5, 8, -1] gives none.
      int cut = System.Array.FindIndex(action.AreaRefs, area => !Has(9, area));
      if (cut >= 0 && action.AreaRefs.Skip(cut).Any(area => Has(9, area)))
        Add(MissionCheckKind.AreaGap, 10, guid, $"AreaRefs names an area after slot {cut}, which names none.", cut, null, some);
    }

    /// <summary>
    /// Mech, flyer and structure rosters share these four references, checked against rows 6, 7, 10
    /// and 10.
    /// </summary>
    private void Roster(int row, short guid, short point, short heading, short engaged, short defeated, bool some)
    {
      Ref(row, guid, "PositionRef", 6, point, some);
      Ref(row, guid, "HeadingRef", 7, heading, some);
      Ref(row, guid, "EngagementActionRef", 10, engaged, some);
      Ref(row, guid, "DefeatActionRef", 10, defeated, some);
    }

    /// <summary>
    /// Group findings are always filed under row 16.
    /// </summary>
    private void Group(short guid, MissionGroup164 group, bool some)
    {
      Ref(row: 16, guid, "PositionRef", 6, group.PositionRef, some);
      Ref(row: 16, guid, "HeadingRef", 7, group.HeadingRef, some);
      Ref(row: 16, guid, "RouteRef", 8, group.RouteRef, some);
      Ref(row: 16, guid, "DeploymentActionRef", 10, group.DeploymentActionRef, some);

      for (int o = 0; o < group.OrderRefs.Length; o++)
        Ref(row: 16, guid, $"OrderRefs[{o}]", 15, group.OrderRefs[o], some);

      // MemberKind 0, 1 and 2 select rows 12, 13 and 14 for MemberRefs. Any other kind leaves the
      // members unchecked and is reported below unless the group is the squad.
      int? members = group.MemberKind switch { 0 => MechRow, 1 => FlyerRow, 2 => BaseRow, _ => null };

      if (members is { } row)
        for (int m = 0; m < group.MemberRefs.Length; m++)
          Ref(row: 16, guid, $"MemberRefs[{m}]", row, group.MemberRefs[m], some);

      // Only the first order slot decides steering, and it must name an existing row-15 record.
      bool steered = group.OrderRefs.Length > 0 && Has(15, group.OrderRefs[0]);

      // The heading rule still applies to the squad, since the squad's early return comes after
      // it.
      if (!Has(7, group.HeadingRef) && !steered)
      {
        Add(MissionCheckKind.Unheaded, 16, guid, "neither HeadingRef nor OrderRefs[0] names a record.", some: some);
      }

      if (guid == _squad)
        return;

      if (members is null)
      {
        Add(MissionCheckKind.UnknownMemberKind, 16, guid,
          $"MemberKind {group.MemberKind} is none of 0, 1 and 2.", group.MemberKind, some: some);
      }
      else if (group.MemberKind == 0)
      {
        // Only MemberKind 0 is held to this: an unsteered group with at least one existing row-12
        // member.
        if (!steered && group.MemberRefs.Any(member => Has(MechRow, member)))
          Add(MissionCheckKind.UnorderedHercs, 16, guid, "it places HERCs, and OrderRefs[0] names no record.", some: some);
      }
    }

    #endregion

    #region Whole sections

    /// <summary>
    /// Goes over row 16 base records only, skipping the squad and any entry whose fields are not a
    /// MissionGroup164, so these findings never set some.
    /// </summary>
    public void Groups()
    {
      foreach (LayoutEntry entry in _layout.Entries(GroupRow))
      {
        if (entry.Guid == _squad)
          continue;

        MissionGroup164? group = entry.Fields as MissionGroup164;
        if (group == null)
          continue;

        OwnSideOrders(entry.Guid, group);
        Emptied(entry);
        PodGroup(entry.Guid, group);
      }
    }

    /// <summary>
    /// Flags a group whose deployment action has Verb PodWide or PodNarrow and whose MemberRefs
    /// name more than one existing member. A missing deployment action, any other Verb, or an
    /// unknown MemberKind ends the check.
    /// </summary>
    private void PodGroup(short guid, MissionGroup164 group)
    {
      int row;
      MissionAction82? deploy = _layout.Entry<MissionAction82>(group.DeploymentActionRef)?.Fields;
      if (deploy == null || deploy.Verb is not (PodWide or PodNarrow) ||
        (group.MemberKind switch { 0 => MechRow, 1 => FlyerRow, 2 => BaseRow, _ => (int?)null }) is not int memberRow)
      {
        return;
      }

      row = memberRow;

      // Counts only members found in the member row, so -1 and dangling GUIDs are excluded; [4,
      // -1, 9] with both records present gives 2.
      int extra = group.MemberRefs.Count(member => Has(row, member));
      if (extra > 1)
        Add(MissionCheckKind.PodGroupOverfull, GroupRow, guid,
          $"DeploymentActionRef {group.DeploymentActionRef} arrives by drop pod (Verb {deploy.Verb}), which puts down the " +
          $"leader alone, and MemberRefs names {extra} members.", extra);
    }

    /// <summary>
    /// For each order slot holding a SearchDestroy order, resolves the subject's side and compares
    /// it with the group's own side after Normal.
    /// </summary>
    private void OwnSideOrders(short guid, MissionGroup164 group)
    {
      for (int o = 0; o < group.OrderRefs.Length; o++)
      {
        if (_layout.Entry(15, group.OrderRefs[o])?.Fields is not MissionOrder22 order ||
          order.Verb != SearchDestroy)
        {
          continue;
        }

        short? subject = SideOf(order.SubjectKind, order.SubjectRef);
        if (subject != null && subject.Value == Normal(group.Side))
          Add(MissionCheckKind.OwnSideTarget, 16, guid,
            $"OrderRefs[{o}] is search/destroy on SubjectRef {order.SubjectRef}, of its own Side {group.Side}.",
            o);
      }
    }

    /// <summary>
    /// Returns 0 or 1, or null when the side is unknown. Kind 0 takes the subject itself as a group
    /// GUID; other kinds look the subject up in their row and take the group from its presence.
    /// That group is the squad (side 0), a row-16 group whose Side is normalized, or unresolved
    /// (null).
    /// </summary>
    private short? SideOf(short kind, short subject)
    {
      short side;
      if (kind == 0)
        side = subject;
      else if (SubjectRow(kind) is { } row && _layout.Entry(row, subject) is { } entry)
        side = entry.Presence.Group;
      else
        side = -1;

      if (side == -1)
        return null;

      return side == _squad
        ? 0
        : _layout.Entry<MissionGroup164>(side)?.Fields is { } group
          ? Normal(group.Side)
          : null;
    }

    /// <summary>
    /// Gives 1 for CybridSide and 0 for every other value, so any unlisted Side compares equal to
    /// HumanSide.
    /// </summary>
    private static short Normal(short side) => side == CybridSide ? (short)1 : (short)0;

    /// <summary>
    /// EmptyUnless returns null when the members disagree or the group's presence already needs the
    /// rule; otherwise its rule is reported and kept as the value.
    /// </summary>
    private void Emptied(LayoutEntry entry)
    {
      if (EmptyUnless(_layout, entry.Guid) is not { } rule)
        return;

      Add(MissionCheckKind.EmptyInSomeStates, 16, entry.Guid,
        $"every member's ConditionRef is {rule}, which its own presence does not require.", rule);
    }

    /// <summary>
    /// A kind SubjectRow maps sends SubjectRef through Ref against that row. An unmapped kind is a
    /// finding only when SubjectRef is not -1.
    /// </summary>
    private void Subject(int row, int key, short kind, short subject, bool some)
    {
      if (SubjectRow(kind) is { } rows)
      {
        Ref(row, key, "SubjectRef", rows, subject, some);
      }
      else if (subject != -1)
      {
        Add(MissionCheckKind.MissingRecord, row, key,
          $"SubjectRef {subject} is of SubjectKind {kind}, which names no row.", subject, some: some);
      }
    }

    /// <summary>
    /// Objectives are keyed by slot index, which Label prints as a record number rather than a
    /// GUID.
    /// </summary>
    public void Objectives()
    {
      foreach (LayoutObjective slot in _layout.Objectives)
      {
        MissionObjective58 objective = slot.Fields;
        int key = slot.Index;
        Condition(row: 17, key, objective.ConditionRef, "ConditionRef", false);
        Ref(row: 17, key, "RouteRef", 8, objective.RouteRef, false);

        // Codes 0 to 10 have cases except 5, so 5, 11 and -1 are each flagged.
        if (objective.ConditionCode is < 0 or > 10 or 5)
        {
          Add(MissionCheckKind.UnknownCondition, 17, key, $"ConditionCode {objective.ConditionCode} has no case.", objective.ConditionCode);
        }

        // An out-of-range SubjectKind is reported here and not passed to Subject, so it does not
        // also become a missing record.
        if (objective.SubjectKind is < 0 or > 3)
          Add(MissionCheckKind.UnknownSubject, 17, key, $"SubjectKind {objective.SubjectKind} has no case.", objective.SubjectKind);
        else
          Subject(17, key, objective.SubjectKind, objective.SubjectRef, some: false);

        if (_isInvulnerable != null && NeverWrittenOff(_layout, objective, _isInvulnerable))
        {
          Add(MissionCheckKind.NeverWrittenOff, 17, key,
            $"ConditionCode 1 asks of SubjectRef {objective.SubjectRef}, which is or holds an invulnerable structure.", objective.SubjectKind);
        }
      }
    }

    /// <summary>
    /// Checks each condition's own ConditionRef, so a chain that points to a missing condition is
    /// flagged at that link.
    /// </summary>
    public void Conditions()
    {
      foreach (LayoutCondition cond in _layout.Conditions)
        Condition(row: 1, cond.Guid, cond.Fields.ConditionRef, "ConditionRef", false);
    }

    /// <summary>
    /// Everything here is filed under row 2 with key -1, which Label prints as Row 2.
    /// </summary>
    public void Header()
    {
      LayoutHeader? header = _layout.Header;

      if (header == null)
        return;

      foreach (short cond in header.Presence.Conditions)
        Condition(row: 2, -1, cond, $"record {header.Base[0].Index}'s condition", false);

      foreach (LayoutHeaderVariation variation in header.Variations)
        Condition(row: 2, -1, variation.Condition, $"record {variation.Record.Index}'s condition", some: true);
    }

    /// <summary>
    /// Runs only when a header exists and the squad has no order whose subject resolves to a
    /// record.
    /// </summary>
    public void DataLinkTarget()
    {
      LayoutHeader? header = _layout.Header;
      if (header == null || SquadHasOrderTarget(_layout))
        return;

      // Word 3 is TargetHandlingWord; 3 and 7 are DataLink and DataLinkAlt.
      short standing = header.Words[3];
      if (standing is 3 or 7)
      {
        Add(MissionCheckKind.DataLinkNoTarget, 16, _squad,
          $"the header's SquadTargetHandling is {standing}, a data link, and no OrderRefs order names a SubjectRef.", standing);
      }

      MissionSettingsPatch[] patches = _file.SettingsPatches ?? [];
      // Only variations whose word list includes TargetHandlingWord are checked; the value comes
      // from Data[4] of the patch at the variation's record index.
      foreach (LayoutHeaderVariation variation in header.Variations.Where(variation => variation.Words.Contains(TargetHandlingWord)))
      {
        short value = patches[variation.Record.Index].Data[4];

        if (value is 3 or 7)
        {
          Add(MissionCheckKind.DataLinkNoTarget, 16, _squad,
            $"row-2 record {variation.Record.Index} sets SquadTargetHandling {value}, a data link, and no OrderRefs order " +
            $"names a SubjectRef.", value, some: true);
        }
      }
    }

    /// <summary>
    /// Line findings are filed under row 0 and keyed by the line's id.
    /// </summary>
    public void Lines()
    {
      foreach (LayoutLine line in _layout.Lines)
      {
        foreach (short condition in line.Presence.Conditions)
          Condition(row: 0, line.Id, condition, $"record {line.Records[0]}'s ConditionRef", false);

        foreach (LayoutTextVariation variation in line.Variations)
        {
          Condition(0, line.Id, variation.Condition, $"record {variation.Record}'s ConditionRef", some: true);
        }
      }

      // Counts line entries in the layout; 51 ids give one finding with value 51.
      int ids = _layout.Lines.Count;
      if (ids > 50)
      {
        Add(MissionCheckKind.TextTooLong, -1, -1,
          $"the .ENG has {ids} line ids; DBSIM reads only the first 50 lines.", ids);
      }
    }

    /// <summary>
    /// Compares the slots each roster row needs against its cap; the mech-row text adds the
    /// squad-position note.
    /// </summary>
    public void Rosters()
    {
      foreach (int row in new[] { MechRow, FlyerRow, BaseRow })
      {
        int slots = RosterLimits.Slots(_layout, row);
        int cap = RosterLimits.Cap(row);
        if (slots > cap)
        {
          string squad = row == MechRow ? ", one per squad position included" : "";
          Add(MissionCheckKind.RosterFull, row, -1, $"its GUIDs need {slots} slots{squad}; DBSIM holds {cap}.", slots);
        }
      }
    }

    /// <summary>
    /// Compares the GUID count of rows 6, 7 and 9 against their caps.
    /// </summary>
    public void SkippedBlocks()
    {
      foreach (int row in new[] { PointRow, HeadingRow, AreaRow })
      {
        int count = SkipArrayLimits.Count(_layout, row);
        int cap = SkipArrayLimits.Cap(row);
        if (count > cap)
        {
          Add(MissionCheckKind.SkipArrayFull, row, -1, $"its GUIDs number {count}; DBSIM's spawn pass reads {cap}.", count);
        }
      }
    }

    /// <summary>
    /// Mission-wide check filed under row -1, key -1.
    /// </summary>
    public void MapMarkers()
    {
      int made = MapMarkerLimits.Count(_layout);
      if (made > MapMarkerLimits.Cap)
      {
        Add(MissionCheckKind.MapMarkersFull, -1, -1,
          $"it needs {made} heads-down map markers; DBSIM builds {MapMarkerLimits.Cap}.", made);
      }
    }

    /// <summary>
    /// Mission-wide count of simulated objects against ObjectLimits.Cap.
    /// </summary>
    public void Objects()
    {
      int made = ObjectLimits.Count(_layout);
      if (made > ObjectLimits.Cap)
      {
        Add(MissionCheckKind.ObjectsFull, -1, -1,
          $"it puts {made} objects in the simulation; DBSIM's per-object tables hold {ObjectLimits.Cap}.", made);
      }
    }

    #endregion

    #region Findings

    /// <summary>
    /// True only when the GUID is set and resolves in the given row; -1 is never a hit.
    /// </summary>
    private bool Has(int row, short guid) => guid != -1 && _layout.Entry(row, guid) != null;

    /// <summary>
    /// A -1 GUID passes. Any other GUID with no record in target adds a MissingRecord whose value
    /// is the GUID and whose refersTo is the target row.
    /// </summary>
    private void Ref(int row, int key, string field, int target, short guid, bool some)
    {
      if (guid != -1 && _layout.Entry(target, guid) == null)
      {
        Add(MissionCheckKind.MissingRecord, row, key,
          $"{field} references row-{target} GUID {guid}, which no record carries.", guid, target, some);
      }
    }

    /// <summary>
    /// Like Ref, but resolved through the layout's condition lookup, with refersTo set to row 1.
    /// </summary>
    private void Condition(int row, int key, short condition, string field, bool some)
    {
      if (condition != -1 && _layout.Condition(condition) == null)
      {
        Add(MissionCheckKind.MissingRecord, row, key,
          $"{field} references row-1 GUID {condition}, which no record carries.", condition, ConditionRow, some);
      }
    }

    // Each finding is kept once per kind, place and text.
    private void Add(MissionCheckKind kind, int row, int key, string what, int value = 0, int? refersTo = null, bool some = false)
    {
      // The label is part of the text, and some is not part of the key. When the same text arrives
      // first from a base record and then from a variation, only the first is kept and its some
      // flag wins.
      string text = Label(row, key) + ": " + what;
      if (_seen.Add((kind, row, key, text)))
        Findings.Add(new MissionCheckFinding(kind, row, key, text, value, refersTo, some));
    }

    /// <summary>
    /// Row -1 is mission-wide and row 0 prints an .ENG id. Row 2 ignores the key and row 17 prints
    /// the key as a record number. Other rows give Row n, or Row n GUID k when key is set, e.g. row
    /// 12 key 40 gives Row 12 GUID 40.
    /// </summary>
    private static string Label(int row, int key) => row switch
    {
      -1 => "The mission",
      0 => $".ENG id {key}",
      SettingsRow => "Row 2",
      ObjectiveRow => $"Row 17 record {key}",
      _ => key == -1 ? $"Row {row}" : $"Row {row} GUID {key}",
    };

    #endregion
  }
}
