using System.Collections.Generic;
using System.Linq;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;
using MissionActionFields = DorbeVia.Core.Data.File.Msn.MissionAction82;
using ActionTimerFields = DorbeVia.Core.Data.File.Msn.ActionTimer30;

namespace Brirator.Engine.Editor
{
    /// <summary>
    /// Names the mission's records in plain words: <c>Group 4: Human HERCs (Fusion x3)</c>,
    /// <c>Trigger 8: A HERC enters area 13 (sends a message)</c>,
    /// <c>Must happen: Group 3: Human HERCs finish their order on route 3</c>.
    /// </summary>
    internal sealed partial class MissionNames
    {
        /// <summary>
        /// These are the roster rows records are keyed by. The area, route, trigger and countdown
        /// lookups below pass their rows as 9, 8, 10 and 11 directly, so changing a constant here
        /// does not reach them.
        /// </summary>
        private const int RouteRow = 8;
        private const int AreaRow = 9;
        private const int ActionRow = 10;
        private const int TimerRow = 11;
        private const int MechRow = 12;
        private const int FlyerRow = 13;
        private const int BaseRow = 14;

        /// <summary>
        /// The type catalog a record's roster row is named by.
        /// </summary>
        public RosterTypeNames Types { get; }
        private readonly MissionIndex _index;
        private MissionLayout Layout => _index.Layout;

        public MissionNames(MissionIndex index, RosterTypeNames types)
        {
            _index = index;
            Types = types;
        }

        /// <summary>Group <paramref name="guid"/>: team, roster and members — <c>Group 4: Human HERCs (Fusion x3)</c>.</summary>
        public RecordName Group(short guid)
        {
            PlannedGroup group = _index.Group(guid);
            // The null check must come before the squad check, which reads the group.
            if (group == null) return new RecordName("A group not in the mission");
            if (IsSquad(group)) return new RecordName("Player's squad");

            return new RecordName($"Group {group.Number}: {Team(group)} {Roster(group)} ({Members(group)})");
        }

        /// <summary>Group <paramref name="guid"/>'s name alone — <c>Group 4: Human HERCs</c> — without its members.</summary>
        public RecordName GroupBrief(short guid)
        {
            PlannedGroup group = _index.Group(guid);
            if (group == null) return new RecordName("A group not in the mission");
            if (IsSquad(group)) return new RecordName("Player's squad");

            return new RecordName($"Group {group.Number}: {Team(group)} {Roster(group)}");
        }

        /// <summary>
        /// Group <paramref name="guid"/> as a sentence's grammar needs it: <c>Group 4: Human HERCs</c>
        /// or <c>the player's squad</c>, which no sentence capitalizes.
        /// </summary>
        public string GroupInSentence(short guid)
        {
            PlannedGroup group = _index.Group(guid);
            // A guid with no group takes GroupBrief's capitalized "not in the mission" text, the
            // same as any other group.
            if (group == null || !IsSquad(group)) return GroupBrief(guid).Full;

            return "the player's squad";
        }

        /// <summary>Whether a sentence speaks of <paramref name="guid"/>'s group in the plural: every group but the player's squad.</summary>
        public bool GroupPlural(short guid)
        {
            PlannedGroup group = _index.Group(guid);
            // A group that is not in the mission also counts as plural, so verbs agree with a
            // "group" wording.
            return group == null || !IsSquad(group);
        }

        /// <summary>Whether the group is the player's squad.</summary>
        private static bool IsSquad(PlannedGroup group) => group.IsSquad;

        /// <summary>A group's team: Cybrid, or Human for every other side.</summary>
        private static string Team(PlannedGroup group) => group.Side == MissionSide.Cybrid ? "Cybrid" : "Human";

        /// <summary>What a group's members are, so the word means them whether or not they are placed.</summary>
        private string Roster(PlannedGroup group)
        {
            switch (group.Kind)
            {
                case MissionUnitKind.Mech:
                    return "HERCs";
                case MissionUnitKind.Air:
                    return "flyers";
                case MissionUnitKind.Base:
                    // A group whose members are all ground vehicles is named by them; any other, or
                    // one with no members, as structures.
                    bool vehicles = group.Members.Count > 0 && group.Members.All(key =>
                        Layout.Entry(key.Row, key.Guid)?.Fields is BaseRosterEntry62 type && Types.IsVehicle(type));
                    return vehicles ? "ground vehicles" : "structures";
                default:
                    return "group";
            }
        }

        private string Members(PlannedGroup group)
        {
            if (group.Members.Count == 0) return "no members";

            // A HERC and a HERC and a Fusion run as "HERC x2, Fusion": each distinct type in its
            // order, with its count when there is more than one.
            var tally = new List<(string Type, int Count)>();
            foreach (ObjectKey key in group.Members)
            {
                string type = TypeName(key);
                // A linear search keeps each type at its first appearance, so the tally follows
                // the roster order.
                int entry = tally.FindIndex(entry => entry.Type == type);
                if (entry < 0) tally.Add((type, 1));
                else tally[entry] = (type, tally[entry].Count + 1);
            }

            return string.Join(", ", tally.Select(entry => entry.Count > 1 ? $"{entry.Type} x{entry.Count}" : entry.Type));
        }

        /// <summary>A roster row's type name, as the type catalog gives it.</summary>
        public string TypeName(ObjectKey key) => Types.Name(Layout.Entry(key.Row, key.Guid)?.Fields);

        /// <summary>
        /// A unit named by its type: the player's and his squadmates' HERCs by whose they are, and a
        /// type its group repeats by its place among its kin.
        /// </summary>
        public string MemberName(ObjectKey key)
        {
            string type = TypeName(key);
            PlannedObject placed = _index.Plan.Object(key);
            // A unit that is not placed is named by its type alone, with no squad or kin wording.
            if (placed == null) return type;

            // Member index 0 is the player's own machine, and any higher index is a squadmate's.
            if (placed.Squad) return placed.MemberIndex == 0
                ? type + ", the player's HERC"
                : $"{type}, squadmate {placed.MemberIndex}'s HERC";

            // A type the group roster repeats is named by where it sits in it — the second
            // Humanoid of three is "Humanoid 2 of 3".
            PlannedGroup group = _index.Group(placed.Group);
            if (group != null)
            {
                List<ObjectKey> kin = group.Members
                    .Where(member => member.Row == key.Row && TypeName(member) == type).ToList();
                // Kin counts only members in the same row, so a vehicle and a structure that share
                // a type name are counted apart.
                if (kin.Count > 1) return $"{type} {kin.IndexOf(key) + 1} of {kin.Count}";
            }
            return type;
        }

        /// <summary>A unit named as a citation's subject: its name and the group it is in.</summary>
        public RecordName Object(ObjectKey key)
        {
            PlannedObject placed = _index.Plan.Object(key);
            // An unplaced unit belongs to no group, so it cites no group number.
            if (placed == null) return new RecordName($"{TypeName(key)}, in no group: never in the mission");
            // Squad members are cited without a group, because their name already says whose they
            // are.
            if (placed.Squad) return new RecordName(MemberName(key));

            RecordName group = GroupBrief(placed.Group);
            return new RecordName($"{MemberName(key)} in {group.Text}", group.Number);
        }

        /// <summary>Whether a unit is walking in the mission.</summary>
        public bool Placed(ObjectKey key) => _index.Plan.Object(key) != null;

        /// <summary>
        /// A target by its kind: none, a group, or a HERC, flyer or structure.
        /// </summary>
        public RecordName Subject(short kind, short guid)
        {
            switch (kind)
            {
                case -1:
                    return new RecordName("None");
                case 0:
                    return Group(guid);
                case 1:
                    return Object(new ObjectKey(MechRow, guid));
                case 2:
                    return Object(new ObjectKey(FlyerRow, guid));
                case 3:
                    return Object(new ObjectKey(BaseRow, guid));
                default:
                    return new RecordName($"An unknown kind of target ({kind})");
            }
        }

        /// <summary>Area <paramref name="guid"/>: its shape and whose step to it — <c>Box entered by a HERC (area 13)</c>.</summary>
        public RecordName Area(short guid)
        {
            // The layout's number decides membership: a guid the layout does not list is reported
            // as not in the mission, whatever the plan holds.
            int? number = MissionText.NumberIn(Layout, AreaRow, guid);
            if (number == null) return new RecordName("An area not in the mission");

            string shape = "Box";
            IReadOnlyList<short> testers = new short[0];
            PlannedArea placed = _index.Area(guid);
            if (placed != null)
            {
                // Only a sphere reads as a circle, and every other shape reads as a box.
                shape = placed.Area.Shape == MissionTriggerShape.Sphere ? "Circle" : "Box";
                testers = placed.TestedBy;
            }
            else
            {
                // An area the plan could not form says what keeps it out rather than a shape name.
                short? shapeText = Layout.Entry<TriggerArea12>(guid)?.Fields.Shape;
                // A nonzero shape in the raw record counts as a circle; a zero shape, or a missing
                // record, counts as a box.
                return new RecordName(shapeText != null && shapeText != 0 ? "Circle with its center missing" : "Box with a corner missing",
                    $"(area {number})");
            }

            // Only the first trigger that tests the area names who enters it, and any later
            // testers are not cited.
            var of = testers.Count > 0
                ? Layout.Entry<MissionActionFields>(testers[0])?.Fields is MissionActionFields tester
                    ? "entered by " + Who(tester)
                    : "that no trigger tests"
                : "that no trigger tests";

            return new RecordName($"{shape} {of}", $"(area {number})");
        }

        /// <summary>Route <paramref name="guid"/>: whose order it is — <c>Route 7 (player's squad, loop)</c>.</summary>
        public RecordName Route(short guid)
        {
            int? number = MissionText.NumberIn(Layout, RouteRow, guid);
            if (number == null) return new RecordName("A route not in the mission");

            PlannedRoute route = _index.Route(guid);
            // A route the layout numbers but the plan did not form is one with no waypoints.
            if (route == null) return new RecordName($"Route {number} (no waypoints)");

            string walkers = route.WalkedBy.Count switch
            {
                0 => "not walked",
                1 => _index.Group(route.WalkedBy[0]) is PlannedGroup group && group.IsSquad
                    ? "player's squad"
                    : GroupBrief(route.WalkedBy[0]).Text,
                _ => $"{route.WalkedBy.Count} groups",
            };

            // A closed route adds ", loop", for example "Route 7 (player's squad, loop)".
            return new RecordName($"Route {number} ({walkers}{(route.Closed ? ", loop" : "")})");
        }

        /// <summary>
        /// Route <paramref name="guid"/>'s number alone — <c>route 7</c> — as an objective's test names
        /// it; an objective reads the order by the number it walks by, not the guid behind it.
        /// </summary>
        public string RouteInSentence(short guid)
        {
            int? number = MissionText.NumberIn(Layout, RouteRow, guid);
            return number == null ? "no route" : $"route {number}";
        }

        /// <summary>Trigger <paramref name="guid"/>: when it fires and what it does — <c>Trigger 3: A HERC enters area 13 (sends a message)</c>.</summary>
        public RecordName Trigger(short guid)
        {
            int? number = MissionText.NumberIn(Layout, ActionRow, guid);
            if (number == null) return new RecordName("A trigger not in the mission");

            string cause = Cause(guid);
            // Cause never returns an empty string, so indexing its first character holds. For
            // example, "a HERC enters area 13" becomes "A HERC enters area 13".
            return new RecordName($"Trigger {number}: {char.ToUpperInvariant(cause[0])}{cause.Substring(1)} ({Effect(guid)})");
        }

        /// <summary>Trigger <paramref name="guid"/>'s firing condition, as a sentence fragment.</summary>
        public string Cause(short guid)
        {
            MissionActionFields fields = Layout.Entry<MissionActionFields>(guid)?.Fields;
            if (fields == null) return "a trigger not in the mission";

            // A trigger that tests areas fires when its subject enters any one of them.
            PlannedAction step = _index.Action(guid);
            // The checks run in order and the first that matches wins: areas, then countdowns,
            // then engaged, then defeated.
            if (step is { Areas.Count: > 0 } named)
            {
                // Areas the layout does not number are dropped from the list. Areas 3, 5 and 8
                // read as "enters area 3, 5 or 8".
                List<int> clauses = named.Areas.Select(area => MissionText.NumberIn(Layout, AreaRow, area)).OfType<int>().ToList();
                return $"{Who(fields)} enters area {Alternatives(clauses)}";
            }

            TriggerLinks links = _index.Links(guid);
            // Countdowns with no layout number are dropped, as areas are.
            var countdowns = links.FiringCountdowns.Select(countdown => MissionText.NumberIn(Layout, TimerRow, countdown)).OfType<int>().ToList();
            if (countdowns.Count > 0) return $"countdown {Alternatives(countdowns)} runs out";

            if (links.Engaged.Count > 0) return $"{AnyOf(links.Engaged)} is engaged";
            if (links.Defeated.Count > 0) return $"{AnyOf(links.Defeated)} is defeated";
            return "nothing fires it";
        }

        /// <summary>
        /// How a sentence cites the alternatives it would fire on: one number as is, several as a list
        /// whose last is joined by <c>or</c>.
        /// </summary>
        private static string Alternatives(IReadOnlyList<int> numbers) => numbers.Count == 1
            ? $"{numbers[0]}"
            : $"{string.Join(", ", numbers.Take(numbers.Count - 1))} or {numbers[numbers.Count - 1]}";

        /// <summary>The test a trigger's firing condition names, as a subject — <c>a Fusion</c>, <c>a Cybrid unit</c>.</summary>
        private string Who(MissionActionFields fields)
        {
            // The target the test's own fields name; a target outside the file reads as a test's own
            // "not chosen" rather than a record mistaken for another.
            int? block = ActionEditing.TargetBlock(fields.Type);
            // The target is kept only when a record exists in the row five past its block; for
            // example, a block of 7 is looked up in row 12. A test with no block, or a missing
            // record, gets -1, which reads as "not chosen".
            short target = block != null && Layout.Entry(block.Value + 5, fields.TargetRef) != null
                ? fields.TargetRef : (short)-1;

            // Codes 0 to 6 name a class of unit and ignore the target, while 7 to 10 name the
            // chosen target.
            return fields.Type switch
            {
                0 => "the player",
                1 => "the player's squad",
                2 => "a human unit",
                3 => "a Cybrid unit",
                4 => "a HERC",
                5 => "a flyer",
                6 => "a structure",
                7 => target == -1 ? "a HERC not chosen" : TypeName(new ObjectKey(MechRow, target)),
                8 => target == -1 ? "a flyer not chosen" : TypeName(new ObjectKey(FlyerRow, target)),
                9 => target == -1 ? "a structure not chosen" : TypeName(new ObjectKey(BaseRow, target)),
                10 => target == -1 ? "a group not chosen" : "a member of " + GroupInSentence(target),
                _ => "something",
            };
        }

        /// <summary>Trigger <paramref name="guid"/>'s effect: what it changes, or that it does nothing.</summary>
        private string Effect(short guid)
        {
            IReadOnlyList<TriggerFollower> followers = _index.Links(guid).Follows;
            var effects = new List<string>();

            var arrivals = followers.OfType<BringsInGroup>().ToList();
            // A single arrival names its group, and several are only counted.
            if (arrivals.Count > 0) effects.Add(arrivals.Count == 1
                ? "brings in " + GroupInSentence(arrivals[0].Group) : $"brings in {arrivals.Count} groups");

            var orders = followers.OfType<EndsOrder>().ToList();
            if (orders.Count > 0) effects.Add(orders.Count == 1
                ? "moves " + GroupInSentence(orders[0].Group) + " on" : $"moves {orders.Count} groups on");

            var countdowns = followers.OfType<StartsCountdown>().ToList();
            // A single countdown is named by its number only when the layout numbers it; otherwise
            // it is counted.
            if (countdowns.Count > 0) effects.Add(countdowns.Count == 1
                && MissionText.NumberIn(Layout, TimerRow, countdowns[0].Countdown) is int number
                    ? $"starts countdown {number}" : $"starts {countdowns.Count} countdowns");

            MissionActionFields fields = Layout.Entry<MissionActionFields>(guid)?.Fields;
            if (fields != null)
            {
                // Each pair's first value is the variable it sets; a negative one is left out.
                var variables = Enumerable.Range(0, fields.CounterPairs.Length / 2)
                    .Select(pair => fields.CounterPairs[pair * 2]).Where(variable => variable >= 0).ToList();
                if (variables.Count > 0) effects.Add(variables.Count == 1
                    ? $"sets campaign variable {variables[0]}" : $"sets {variables.Count} campaign variables");
                // A message id of zero or below means the trigger sends none.
                if (fields.MessageId > 0) effects.Add("sends a message");
            }

            // Only the first effect is spelled out, in the order arrivals, orders, countdowns,
            // variables, message. A trigger that brings in a group and sends a message reads
            // "brings in …, and more".
            return effects.Count switch { 0 => "does nothing", 1 => effects[0], _ => effects[0] + ", and more" };
        }

        /// <summary>Countdown <paramref name="guid"/>: its duration and what starts it — <c>Countdown: 10 seconds from mission start</c>, numbered <c>(countdown 3)</c>.</summary>
        public RecordName Countdown(short guid)
        {
            int? number = MissionText.NumberIn(Layout, TimerRow, guid);
            ActionTimerFields timer = Layout.Entry<ActionTimerFields>(guid)?.Fields;
            // A countdown needs both a layout number and its own record to be named.
            if (number == null || timer == null) return new RecordName("A countdown not in the mission");

            string duration = MissionText.Duration(timer.Delay);
            // A countdown is said to start after a trigger only when that trigger is in the plan;
            // any other reference reads as starting from mission start.
            string starter = _index.Action(timer.PrimaryActionRef) != null
                ? "after " + Cause(timer.PrimaryActionRef) : "from mission start";
            return new RecordName($"Countdown: {duration} {starter}", $"(countdown {number})");
        }

        /// <summary>
        /// Objective <paramref name="objective"/>: which way it resolves and what it asks —
        /// <c>Must happen: Group 3: Human HERCs finish their order on route 3</c>, numbered by its place
        /// among the layout's objectives.
        /// </summary>
        public RecordName Objective(LayoutObjective objective)
        {
            int place = 0;
            // An objective that is not among the layout's objectives leaves place equal to the
            // count.
            while (place < Layout.Objectives.Count && Layout.Objectives[place].Index != objective.Index)
            {
                place++;
            }

            return new RecordName(ObjectiveSentence(objective.Fields), $"(objective {MissionText.Number(place)})");
        }

        /// <summary>
        /// The objective at record index <paramref name="record"/>, or that the record is not in the
        /// mission.
        /// </summary>
        public RecordName Objective(int record)
        {
            LayoutObjective objective = Layout.Objectives
                .FirstOrDefault(candidate => candidate.Index == record);
            if (objective == null) return new RecordName("An objective not in the mission");
            return Objective(objective);
        }

        /// <summary>
        /// The objective's resolution and its clause, with no record number.
        /// </summary>
        public string ObjectiveSentence(MissionObjective58 fields)
        {
            // Only a Required value of exactly 1 means the objective must happen; 0, 2 or any
            // other value reads as must not happen.
            return (fields.Required == 1 ? "Must happen" : "Must not happen") + ": " + ObjectiveClause(fields);
        }

        /// <summary>Objective <paramref name="fields"/>' clause: its test worded for a group or a single unit.</summary>
        private string ObjectiveClause(MissionObjective58 fields)
        {
            short test = fields.ConditionCode;
            if (!ObjectiveEditing.TestsSubject(test))
            {
                // Of the tests with no subject, codes 3 and 4 ask for a completed data link, and
                // every other code asks for one not completed.
                return 3 <= test && test <= 4 ? "the player completes a data link"
                    : "the player has not completed a data link";
            }

            if (fields.SubjectKind == 0)
            {
                string name = _index.Group(fields.SubjectRef) != null
                    ? GroupInSentence(fields.SubjectRef)
                    : "a group not in the mission";
                // Plurality comes from the group lookup, so a missing group still takes plural
                // verbs.
                bool plural = GroupPlural(fields.SubjectRef);
                return test switch
                {
                    0 => plural ? name + " finish their order on " + RouteInSentence(fields.RouteRef)
                        : name + " finishes its order on " + RouteInSentence(fields.RouteRef),
                    1 => name + " " + (plural ? "are" : "is") + " written off",
                    2 => name + " " + (plural ? "are" : "is") + " clear of threats and not written off",
                    6 => name + " " + (plural ? "have" : "has") + " a member engaged",
                    7 => name + " " + (plural ? "are" : "is") + " all disarmed",
                    8 => name + " " + (plural ? "have" : "has") + " no member engaged",
                    _ => $"{name}: an unknown test ({test})",
                };
            }

            string unit = (fields.SubjectKind switch
            {
                1 => Object(new ObjectKey(MechRow, fields.SubjectRef)).Full,
                2 => Object(new ObjectKey(FlyerRow, fields.SubjectRef)).Full,
                3 => Object(new ObjectKey(BaseRow, fields.SubjectRef)).Full,
                _ => $"an unknown subject ({fields.SubjectKind})",
            });

            // A unit's route test names the group the unit walks in, when it walks in one.
            if (test == 0)
            {
                // A value of -1 means the unit walks in no group, and the clause falls back to
                // "the group of" the unit.
                short group = _index.SubjectGroup(fields);
                if (group != -1)
                {
                    return GroupPlural(group)
                        ? GroupInSentence(group) + " finish their order on " + RouteInSentence(fields.RouteRef)
                        : GroupInSentence(group) + " finishes its order on " + RouteInSentence(fields.RouteRef);
                }
            }

            return test switch
            {
                0 => "the group of " + unit + " finishes its order on " + RouteInSentence(fields.RouteRef),
                1 => unit + " is destroyed or immobilized",
                2 => unit + " is clear of threats",
                6 => unit + " is engaged",
                7 => unit + " is disarmed",
                8 => unit + " is not engaged",
                _ => $"{unit}: an unknown test ({test})",
            };
        }

        private short? GroupOf(ObjectKey key)
        {
            return this._index.Plan.Object(key)?.Group;
        }

        private string RosterOf(ObjectKey key)
        {
            return key.Row switch
            {
                12 => "HERCs",
                13 => "flyers",
                _ => Layout.Entry(key.Row, key.Guid)?.Fields is BaseRosterEntry62 type && Types.IsVehicle(type)
                    ? "ground vehicles" : "structures",
            };
        }
    }
}
