using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Data.Struct;
using DorbeVia.Core.Io.Transform.Common;
using static DorbeVia.Core.Data.File.Msn.RandomTableEditing;

namespace Brirator.Engine.Editor;

/// <summary>Lists a mission's random tables and says what each picks from.</summary>
internal sealed class RandomTables
{
	/// <summary>The layout rows whose entries may pick from a table.</summary>
	private static readonly int[] KeyedRows = [6, 7, 8, 12, 13, 14, 15];

	private const int RouteRow = 8;
	private const int MechRow = 12;
	private const int FlyerRow = 13;
	private const int BaseRow = 14;

	private readonly MissionDocument _source;
	private readonly MissionIndex _index;
	private readonly MissionNames _names;
	private readonly Shell.MissionSquad _squad;

	private MissionLayout? _readFor;
	private IReadOnlyList<short> _all = [];
	private readonly Dictionary<short, RandomTable> _tables = [];
	private readonly Dictionary<short, (IReadOnlyList<RandomTableUser> Users, int Others)> _users = [];

	/// <param name="squad">
	/// The mission's own rule about its squad and the HERC the player flies, which decides
	/// whether a table picked by a squad HERC is read in play.
	/// </param>
	public RandomTables(MissionDocument source, MissionIndex index, MissionNames names, Shell.MissionSquad squad)
	{
		_source = source;
		_index = index;
		_names = names;
		_squad = squad;
	}

	/// <summary>The mission this lists the tables of.</summary>
	public MissionDocument Source => _source;

	/// <summary>The mission's index, which knows the planned objects and their squad places.</summary>
	public MissionIndex Index => _index;

	/// <summary>Every table in the mission, reread when the mission's layout changes.</summary>
	public IReadOnlyList<short> All
	{
		get { Refresh(); return _all; }
	}

	/// <summary>The table with this guid, read once per layout.</summary>
	public RandomTable Read(short guid)
	{
		Refresh();
		return _tables.TryGetValue(guid, out RandomTable? read)
			? read : _tables[guid] = Table(_source, guid);
	}

	/// <summary>"1: Random route: 3 options", or the names of what the table picks from.</summary>
	/// <remarks>
	/// The number is the table's ordinal among the mission's tables of that kind.
	/// </remarks>
	public string Title(RandomTable table)
	{
		string noun = KindOf(table);
		// The ordinal counts only tables of the same noun that come before this one in All. For
		// example, with tables route, HERC, route, the second route is "2: Random route". If this
		// table is not in All, every table of its kind is counted.
		int ordinal = All.Select(Read).TakeWhile(other => other?.Guid != table.Guid)
			.Count(other => other != null && KindOf(other) == noun) + 1;
		string stem = $"{ordinal}: Random {noun}";

		if (table.Options.Count == 0)
		{
			return stem + ": no options";
		}
		// Every route's short name is "Route", so route tables are titled by their option count
		// instead.
		if (table.Row == RouteRow)
		{
			return $"{stem}: {table.Options.Count} options";
		}

		List<string> options = table.Options.Select(option => ShortName(Record(option)))
			.Distinct().ToList();
		// One distinct name is shown alone, two or three are shown as "A, B or C", and more are
		// cut to three, as in "A, B, C or 2 more" for five. Distinct merges options that share a
		// name.
		string listed = options.Count switch
		{
			<= 3 when options.Count == 1 => options[0],
			<= 3 => string.Join(", ", options.Take(options.Count - 1)) + " or " + options[^1],
			_ => $"{string.Join(", ", options.Take(3))} or {options.Count - 3} more"
		};
		return stem + ": " + listed;
	}

	/// <summary>
	/// The noun for this table in its title: what its options are, or "table" when it has none.
	/// </summary>
	private string KindOf(RandomTable table) => table.Options.Count == 0 ? "table" : Noun(table);

	/// <summary>
	/// One option's name: a HERC's name, with its weapons when another option is the same HERC;
	/// a ground structure's title; a route's shape.
	/// </summary>
	public string Option(RandomTable table, int at)
	{
		MapObject record = Record(table.Options[at]);
		List<MapObject> others = table.Options.Where((_, i) => i != at).Select(Record).ToList();
		switch (record)
		{
			// Two options of the same HERC type would show the same name, so their weapons tell
			// them apart.
			case MechRosterEntry144 herc when others.OfType<MechRosterEntry144>().Any(other => other.TypeIndex == herc.TypeIndex):
				return $"{ShortName(herc)}: {Weapons(herc)}";
			case MechRosterEntry144 herc:
				return ShortName(herc);
			case BaseRosterEntry62 structure:
				return _names.Types.StructureTitle(structure);
			case WaypointGroup route:
				(int count, double meters, MapPoint22? start) = Shape(route);
				string feet = $"{count} waypoint{(count == 1 ? "" : "s")}, {meters:F0} m";
				// The start point is added only when another route has the same waypoint count and
				// the same length at the shown precision. The lengths are compared as F0 strings
				// so that they match exactly what is displayed.
				return others.OfType<WaypointGroup>().Select(Shape)
					.Any(other => other.Count == count && $"{other.Meters:F0}" == $"{meters:F0}")
					&& start != null
					? $"{feet}, from {start.X}, {start.Y}" : feet;
			default:
				return record == null ? "(missing)" : ShortName(record);
		}
	}

	/// <summary>The noun for what this table's options are.</summary>
	public string Noun(RandomTable table)
	{
		return table.Row switch
		{
			MechRow => "HERC",
			FlyerRow => "flyer",
			BaseRow => table.Options.Count > 0 && Record(table.Options[0]) is BaseRosterEntry62 erected
				&& IsVehicle(erected) ? "ground vehicle" : "structure",
			RouteRow => "route",
			_ => "option"
		};
	}

	/// <summary>The rows that pick from this table, with what to show for them.</summary>
	public IReadOnlyList<RandomTableUser> Users(RandomTable table) => UsersOf(table).Users;

	/// <summary>How many users are of a kind this list cannot edit.</summary>
	public int Others(RandomTable table) => UsersOf(table).Others;

	/// <summary>
	/// Every record that names this table, with a selection where one can be shown, and a
	/// single line for any text that names it.
	/// </summary>
	public IReadOnlyList<(string Name, EditorSelection? Selection)> Referencing(RandomTable table)
	{
		ConditionNamers namers = DorbeVia.Core.Data.File.Msn.RandomTableEditing.Referencers(_source, table);
		List<(string Name, EditorSelection? Selection)> found = [];
		foreach (MsnRecordId holder in namers.Records)
		{
			found.Add(holder.Row switch
			{
			1 => ($"Condition {ConditionEditing.Records(_source)[holder.Index].GUID}",
							new ConditionSelection(ConditionEditing.Records(_source)[holder.Index].GUID)),
			2 => ("The mission's start settings", null),
			3 => ("A briefing movie", null),
			4 => ("The mission text", null),
			5 => ("The debrief", null),
			17 => ObjectiveName(holder.Index),
			_ => (_source.RecordAt(holder) is { GUID: -1 }
							? ("A template of another random table", null)
							: _source.RecordAt(holder) is { } stored
								? Named(holder.Row, stored.GUID) : ("Another record", null))
			});
		}
		if (namers.Text.Count > 0)
		{
			found.Add(("A text line", null));
		}
		// Names that repeat, such as several holders in the start settings, collapse to their
		// first entry.
		return found.DistinctBy(item => item.Name).ToList();
	}

	/// <summary>Why the game reads none of this table's options.</summary>
	public static string UnusedNote(RandomTableUnused unused) => unused switch
	{
		RandomTableUnused.CareerSquad => "Not used: campaign missions use the career's HERCs.",
		RandomTableUnused.HercType => "Not used: the player pilots the Herc Type chosen on the practice screen.",
		RandomTableUnused.LeftBehind => "Not used: the last squadmate listed stays behind (a retail bug).",
		_ => "Not used: it comes after a gap in the squad's list."
	};

	/// <summary>
	/// The warning that the table has no effect in play: every user is one the mission's squad
	/// rule leaves unused, and no user is of a kind this list cannot classify.
	/// </summary>
	public string? NoEffect(RandomTable table)
	{
		IReadOnlyList<RandomTableUser> users = Users(table);
		// There is no warning when nothing picks from the table, when any template uses it, or
		// when any user is read in play.
		if (users.Count == 0 || Others(table) > 0 || users.Any(user => user.Unused == null))
		{
			return null;
		}
		// The specific reasons are given only when every user shares them. A mix of reasons falls
		// through to the general line.
		if (users.All(user => user.Unused == RandomTableUnused.CareerSquad))
		{
			return "No effect in play: campaign missions use the career's HERCs.";
		}
		if (users.All(user => user.Unused == RandomTableUnused.HercType))
		{
			return "No effect in play: the player pilots the Herc Type chosen on the practice screen.";
		}
		return "No effect in play: none of the HERCs that pick from it is used.";
	}

	private void Refresh()
	{
		// The caches stay valid only while Layout is the object they were read for, and any other
		// layout clears them.
		if (_readFor == _source.Layout)
		{
			return;
		}

		_readFor = _source.Layout;
		_tables.Clear();
		_users.Clear();
		_all = DorbeVia.Core.Data.File.Msn.RandomTableEditing.Tables(_source);
	}

	/// <summary>
	/// Classifies every layout entry that picks from one table, and counts the table's other
	/// users that are templates rather than placed entries.
	/// </summary>
	private (IReadOnlyList<RandomTableUser> Users, int Others) UsersOf(RandomTable table)
	{
		Refresh();
		// Users are cached by the table's guid, but the entries are matched by its key.
		if (_users.TryGetValue(table.Guid, out var read))
		{
			return read;
		}
		List<RandomTableUser> users = [];
		foreach (int row in KeyedRows)
		{
			foreach (var entry in _source.Layout.Entries(row))
			{
				// Each entry counts once, even when its presence and a variation both pick from
				// this table.
				LayoutPick? pick = PicksOf(entry).FirstOrDefault(pick => pick.Key == table.Key);
				if (pick != null)
				{
					users.Add(User(table, entry, pick));
				}
			}
		}
		// Only users whose record has GUID -1 are counted here. These are templates, which the
		// rows above do not list.
		int others = RandomTableEditing.Users(_source, table.Key).Count(id =>
		{
			MapObject? record = _source.RecordAt(id);
			return record != null && record.GUID == -1;
		});
		_users[table.Guid] = (users, others);
		return (users, others);
	}

	private static IEnumerable<LayoutPick> PicksOf(LayoutEntry entry)
		=> entry.Presence.Picks.Concat(entry.Variations.Select(variation => variation.Pick).OfType<LayoutPick>());

	private RandomTableUser User(RandomTable table, DorbeVia.Core.Data.File.Msn.LayoutEntry entry, LayoutPick pick)
	{
		// An entry can pick by this table's key through another table guid. Such an entry gets no
		// shown option and is flagged as a different-table user.
		LayoutOption? option = pick.Table == table.Guid ? pick.Shown : null;
		// The shown option is matched by range. It is null when the pick has no record or when no
		// option of this table has that range.
		int? shown = option is { Record: not null }
			? table.Options.ToList().FindIndex(own => own.Range == option.Range) is var at && at >= 0 ? at : null
			: null;
		(string name, EditorSelection? selection, RandomTableUnused? unused) = Identity(entry);
		return new RandomTableUser(name, selection, shown, pick.Table != table.Guid, unused);
	}

	/// <summary>
	/// The name and selection of one layout entry, and, for a squad HERC on the unit rows,
	/// whether the mission's squad rule leaves it unused.
	/// </summary>
	private (string Name, EditorSelection? Selection, RandomTableUnused? Unused) Identity(DorbeVia.Core.Data.File.Msn.LayoutEntry entry)
	{
		(string name, EditorSelection? selection) = Named(entry.Row, entry.Guid);
		ObjectKey key = new(entry.Row, entry.Guid);
		// Only squad objects on the HERC, flyer and base rows are tested against the squad rule.
		if (entry.Row is >= MechRow and <= BaseRow && _index.Plan.Object(key) is { Squad: true } planned)
		{
			return (name, selection, SquadUnused(planned));
		}
		return (name, selection, null);
	}

	private (string Name, EditorSelection? Selection) Named(int row, short guid)
	{
		MissionLayout layout = _source.Layout;
		switch (row)
		{
			case 6:
				return ("A position", null);
			case 7:
				return ("A heading", null);
			case RouteRow:
				return (_names.Route(guid).Full, new RouteSelection(guid, -1));
			case 9:
				return (_names.Area(guid).Full, new AreaSelection(guid));
			case 10:
				return (_names.Trigger(guid).Full, new ActionSelection(guid));
			case 11:
				return (_names.Countdown(guid).Full, new TimerSelection(guid));
			case 15:
				return ("An order", null);
			case 16:
				return (_names.GroupBrief(guid).Full, new GroupSelection(guid));
			default:
			{
				// A placed object: named and selected through the plan, with squad HERCs named
				// by their place in the squad.
				ObjectKey key = new(row, guid);
				PlannedObject? planned = _index.Plan.Object(key);
				if (planned == null)
				{
					// An entry missing from the plan is named from the layout when it exists
					// there, but it is never selectable.
					return (layout.Entry(row, guid) != null ? _names.Object(key).Full : "A record", null);
				}
				// The entry is selectable only when the index holds the placed object.
				EditorSelection? selection = _index.ObjectOf(key) != null ? new ObjectSelection(row, guid) : null;
				if (planned.Squad)
				{
					// Member index 0 is always the player.
					return (planned.MemberIndex == 0 ? "The player's HERC" : $"Squadmate {planned.MemberIndex}'s HERC", selection);
				}
				return (_names.Object(key).Full, selection);
			}
		}
	}

	/// <summary>
	/// The mission's squad rule, applied to the squad HERC a picked row holds: unused under a
	/// career, for the player when the practice screen chose the machine, for the last squadmate
	/// of an unbroken squad when the mission leaves that one behind, and after a gap in the
	/// squad's member list.
	/// </summary>
	private RandomTableUnused? SquadUnused(PlannedObject planned)
	{
		// The career gives the player and the squad their own HERCs, so no squad draw is read.
		if (_squad.PlayerMachine == Shell.PlayerMachineSource.Career)
		{
			return RandomTableUnused.CareerSquad;
		}
		if (planned.MemberIndex == 0)
		{
			// When the practice screen chose the player's machine, the table does not decide it.
			return _squad.PlayerMachine switch
			{
				Shell.PlayerMachineSource.Row36 => RandomTableUnused.HercType,
				_ => null
			};
		}
		// The member list includes squad objects on every row, not only on the picked rows.
		HashSet<int> members = _index.Plan.Objects.Where(placed => placed.Squad)
			.Select(placed => placed.MemberIndex).ToHashSet();
		int first = 0;
		while (members.Contains(first + 1))
		{
			first++;
		}
		// With members {0, 1, 2, 4}, first is 2. Member 2 is left behind when the mission drops
		// the last squadmate, and member 4 comes after the gap. The left-behind check runs before
		// the gap check.
		if (planned.MemberIndex == first && _squad.LeavesLastSquadmate)
		{
			return RandomTableUnused.LeftBehind;
		}
		return planned.MemberIndex <= first ? null : RandomTableUnused.AfterGap;
	}

	private (string Name, EditorSelection? Selection) ObjectiveName(int record)
		=> (_names.Objective(record).Full, new ObjectiveSelection(record));

	private MapObject Record(RandomTableOption option) => _source.RecordAt(option.Template)!;

	private string ShortName(MapObject record) => record is WaypointGroup ? "Route" : _names.Types.Name(record);

	private bool IsVehicle(BaseRosterEntry62 structure) => _names.Types.IsVehicle(structure);

	/// <summary>A HERC's weapons, or that it carries none.</summary>
	private static string Weapons(MechRosterEntry144 herc)
	{
		// Only positive weapon references are listed. An id with no table entry shows as "weapon
		// N".
		List<string> names = herc.WeaponRefs.Where(weapon => weapon > 0)
			.Select(weapon => WeaponLUT.GetById(weapon)?.Name ?? $"weapon {weapon}").ToList();
		return names.Count > 0 ? string.Join(", ", names) : "no weapons";
	}

	/// <summary>A route's shape: its paired waypoint count, its length in metres, and where it starts.</summary>
	private (int Count, double Meters, MapPoint22? Start) Shape(WaypointGroup route)
	{
		// Waypoints that do not resolve to a point are dropped before the length is summed.
		List<MapPoint22> points = route.Waypoints.Select(guid => _source.Layout.Entry<MapPoint22>(guid)?.Fields)
			.OfType<MapPoint22>().ToList();
		double length = 0;
		for (int at = 1; at < points.Count; at++)
		{
			double dx = points[at].X - points[at - 1].X, dy = points[at].Y - points[at - 1].Y;
			length += Math.Sqrt(dx * dx + dy * dy);
		}
		// A closed loop pairs its last waypoint with its first, which then counts twice.
		int count = points.Count > 1 && points[^1].X == points[0].X && points[^1].Y == points[0].Y
			? points.Count - 1 : points.Count;
		return (count, length / 166.6666717529297, points.Count > 0 ? points[0] : null);
	}
}
