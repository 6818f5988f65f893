using System.Collections.Generic;
using System.Linq;
using Brirator.Engine.Content;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File;
using DorbeVia.Core.Data.File.Msn;
namespace Brirator.Engine.Editor;
using MissionOrder22 = DorbeVia.Core.Data.File.Msn.MissionOrder22;
using MissionAction44 = DorbeVia.Core.Data.File.Msn.MissionAction44;
using FixedBase12 = DorbeVia.Core.Data.File.Msn.FixedBase12;
using MissionBasePad = Brirator.Engine.World.MissionBasePad;
using MissionBox = Brirator.Engine.World.MissionBox;
using MissionGround = Brirator.Engine.World.MissionGround;
using SceneObject = Brirator.Engine.Scene.SceneObject;
/// <summary>
/// What the editor believes a mission's layout says, resolved to the things it refers to rather than
/// left as the byte fields the grid card edits - a group number, the order a group obeys, the route
/// an order calls for, the area a condition waits in. Built from a <see cref="LayoutPlan"/>.
/// </summary>
internal sealed class MissionIndex
{
	private readonly Dictionary<ObjectKey, SceneObject> _byKey = new();
	/// <summary>
	/// Keyed by identity, so two placed objects that compare equal still keep separate keys.
	/// </summary>
	private readonly Dictionary<SceneObject, ObjectKey> _keyOf = new(ReferenceEqualityComparer.Instance);
	private readonly Dictionary<short, IReadOnlyList<SceneObject>> _members = new();
	private List<SceneObject> _objects = new();
	private List<MissionBasePad> _pads = new();
	private IReadOnlyDictionary<short, TriggerLinks> _links = new Dictionary<short, TriggerLinks>();
	public MissionIndex(LayoutPlan plan, IReadOnlyDictionary<ObjectKey, SceneObject> objects)
	{
		Plan = plan;
		Reload(plan, objects);
	}
	public LayoutPlan Plan
	{
		get;
		private set;
	}
	public MissionLayout Layout => Plan.Layout;
	public IReadOnlyList<SceneObject> Objects => _objects;
	public IReadOnlyList<MissionBasePad> BasePads => _pads;
	public IReadOnlyList<PlannedGroup> Groups => Plan.Groups;
	public IReadOnlyList<PlannedRoute> Routes => Plan.Routes;
	public IReadOnlyList<PlannedArea> Areas => Plan.Areas;
	public IReadOnlyList<PlannedAction> Actions => Plan.Actions;
	/// <summary>
	/// The route the player's group rides - the first route the first group walks.
	/// </summary>
	public PlannedRoute? PlayerRoute
	{
		get
		{
			// Groups[0] would throw on an empty plan, so a mission with no groups has no player
			// route.
			if (Groups.Count <= 0)
				return null;
			// Only the first group counts, and the first route in plan order that lists it wins.
			return Routes.FirstOrDefault(route => route.WalkedBy.Contains(Groups[0].Guid));
		}
	}
	public MissionBox Box
	{
		get;
		private set;
	}
	/// <summary>Refresh the links after a layout edit changed which records the mission uses. The records
	/// themselves are the plan's; the scene objects are the ones that were placed. The mission's size is
	/// bounded by every way point in the layout.</summary>
	public void Reload(LayoutPlan plan, IReadOnlyDictionary<ObjectKey, SceneObject> objects)
	{
		Plan = plan;
		_byKey.Clear();
		_keyOf.Clear();
		// The list follows the plan's object order, not the dictionary's, and holds only the
		// planned objects the scene placed.
		_objects = new List<SceneObject>(objects.Count);
		foreach (var planned in plan.Objects)
		{
			// Skipped keys get no entry, so KeyOf, ObjectOf and SelectionOf return null for them.
			if (!objects.TryGetValue(planned.Key, out var placed))
				continue;   // an object the scene did not place.
			_byKey[planned.Key] = placed;
			_keyOf[placed] = planned.Key;
			_objects.Add(placed);
		}
		// This must run after _byKey is filled, since members are looked up through it. Members
		// that were not placed drop out, and the rest keep the group's order.
		_members.Clear();
		foreach (var group in plan.Groups)
			_members[group.Guid] = group.Members
				.Select(key => _byKey.GetValueOrDefault(key))
				.OfType<SceneObject>()
				.ToList();
		_pads = PadsOf(plan);
		_links = TriggerWiring.Build(plan);
		// The box covers every MapPoint22 entry in the layout, whether or not a route uses it.
		Box = MissionBox.Of(plan.Layout.Entries<MapPoint22>()
			.Select(point => new Brirator.Engine.Numerics.Vec3i(point.Fields.X, point.Fields.Y, point.Fields.Z))
			.ToList());
	}
	/// <summary>Pick up a fit that resized the records without the layout changing - the pads are rebuilt
	/// from the new plan.</summary>
	public void Replan(LayoutPlan plan)
	{
		// Only the plan and the pads change here. Object keys, members, trigger links and the box
		// stay as the last Reload built them.
		Plan = plan;
		_pads = PadsOf(plan);
	}
	public ObjectKey? KeyOf(SceneObject placed) => _keyOf.TryGetValue(placed, out var key) ? key : null;
	public SceneObject? ObjectOf(ObjectKey key) => _byKey.GetValueOrDefault(key);
	public SceneObject? ObjectOf(ObjectSelection selection) => ObjectOf(new ObjectKey(selection.Row, selection.Guid));
	public ObjectSelection? SelectionOf(SceneObject placed) => KeyOf(placed) is { } key ? new ObjectSelection(key.Row, key.Guid) : null;
	public PlannedObject? Planned(SceneObject placed) => KeyOf(placed) is { } key ? Plan.Object(key) : null;
	public PlannedGroup? Group(short guid) => Plan.Group(guid);
	public PlannedGroup? GroupOf(SceneObject placed) => Planned(placed) is { } planned ? Group(planned.Group) : null;
	/// <summary>
	/// An unknown or memberless group gives an empty list, never null.
	/// </summary>
	public IReadOnlyList<SceneObject> MembersOf(short guid) => _members.GetValueOrDefault(guid) ?? [];
	public bool IsWaiting(SceneObject placed) => GroupOf(placed)?.Waiting == true;
	public bool Asleep(SceneObject placed) => Planned(placed) is { } planned && Plan.Asleep(planned.Group);
	/// <summary>
	/// An object with no group counts as in the scene, because only an explicit OffScene hides it.
	/// </summary>
	public bool InScene(SceneObject placed) => GroupOf(placed)?.OffScene != true;
	/// <summary>The pad a group leaves from - null when the layout does not put the group on one.</summary>
	public MissionBasePad? PadOf(short guid) => Group(guid)?.Pad;
	public PlannedRoute? Route(short guid) => Plan.Route(guid);
	public PlannedArea? Area(short guid) => Plan.Area(guid);
	public PlannedAction? Action(short guid) => Plan.Action(guid);
	/// <summary>What a trigger is wired to - <see cref="TriggerLinks.None"/> where it is wired to nothing.</summary>
	public TriggerLinks Links(short guid) => _links.GetValueOrDefault(guid) ?? TriggerLinks.None;
	/// <summary>The key of the scene object a subject of <paramref name="kind"/> names by
	/// <paramref name="guid"/> - its own guid space, not the mission's groups - or null when the
	/// kind names no object.</summary>
	public static ObjectKey? SubjectKey(short kind, short guid) => kind switch
	{
		1 => new ObjectKey(12, guid),
		2 => new ObjectKey(13, guid),
		3 => new ObjectKey(14, guid),
		_ => null,
	};
	/// <summary>The mission group an objective is about - a group index, or the group owning the object
	/// it names - or -1 where none is the subject.</summary>
	public short SubjectGroup(MissionObjective58 fields)
	{
		// A nonzero kind is resolved through the object's planned group. An object missing from
		// the plan gives -1.
		if (fields.SubjectKind != 0)
			return SubjectKey(fields.SubjectKind, fields.SubjectRef) is { } key && Plan.Object(key) is { } planned ? planned.Group : (short)-1;
		// Kind 0 names a group directly, and it gives -1 unless the plan has that group.
		return Group(fields.SubjectRef) != null ? fields.SubjectRef : (short)-1;
	}
	/// <summary>Every placed object an objective is about - a group's members, or the one object it names.
	/// Empty where the subject names no placed object.</summary>
	public IReadOnlyList<SceneObject> SubjectObjects(MissionObjective58 fields)
	{
		if (fields.SubjectKind != 0)
			return SubjectKey(fields.SubjectKind, fields.SubjectRef) is { } key && ObjectOf(key) is { } also ? [also] : [];
		return MembersOf(fields.SubjectRef);
	}
	/// <summary>The slot of the group's first order that calls for <paramref name="route"/> - or -1 where
	/// the group does not walk it.</summary>
	public int SlotOnRoute(short group, short route)
	{
		// -1 is the "no route" value, so it never matches a slot.
		if (route == -1 || Group(group) is not { } planned)
			return -1;
		for (int slot = 0; slot < planned.Orders.Count; slot++)
			if (planned.Orders[slot] != -1 && Layout.Entry<MissionOrder22>(planned.Orders[slot])?.Fields.RouteRef == route)
				return slot;
		return -1;
	}
	/// <summary>Every group roadmap slot in the layout that runs order <paramref name="order"/>. Empty when
	/// the order is -1.</summary>
	public IReadOnlyList<EndsOrder> OrderSlots(short order)
	{
		var slots = new List<EndsOrder>();
		if (order == -1)
			return slots;
		foreach (var group in Groups)
			for (int slot = 0; slot < group.Orders.Count; slot++)
				if (group.Orders[slot] == order)
					slots.Add(new EndsOrder(group.Guid, slot));
		return slots;
	}
	/// <summary>The objectives naming a group as their subject, in row order.</summary>
	public IEnumerable<LayoutObjective> ObjectivesAbout(short group)
		=> Layout.Objectives.Where(objective => objective.Fields.SubjectKind == 0 && objective.Fields.SubjectRef == group);
	/// <summary>The objectives naming <paramref name="key"/>'s record as their subject.</summary>
	public IEnumerable<LayoutObjective> ObjectivesAbout(ObjectKey key)
		=> Layout.Objectives.Where(objective => SubjectKey(objective.Fields.SubjectKind, objective.Fields.SubjectRef) == key);
	/// <summary>The objectives a group reads at an order's slot - those with condition code 0 whose subject
	/// is the group and whose route sits at that slot.</summary>
	public IReadOnlyList<LayoutObjective> ObjectivesReadingOrder(short group, int slot)
		=> Layout.Objectives
			.Where(objective => objective.Fields.ConditionCode == 0
				&& SubjectGroup(objective.Fields) == group
				&& SlotOnRoute(group, objective.Fields.RouteRef) == slot)
			.ToList();
	/// <summary>
	/// There is one entry per group that has a pad, in group order, with no merging of shared pads.
	/// </summary>
	private static List<MissionBasePad> PadsOf(LayoutPlan plan) => plan.Groups.Select(group => group.Pad).OfType<MissionBasePad>().ToList();
}
/// <summary>What a lint finding reaches for in the editor - its finding and what a click there selects,
/// null where nothing is in the scene for it.</summary>
internal sealed record EditorFinding(MissionCheckFinding Finding, EditorSelection? Target);
/// <summary>
/// What the installation names a unit type - the ground mechs' table, the flyers', the bases', and the
/// strings file the base names come from.
/// (<see cref="UnitTypeNames"/>, <see cref="Brirator.Engine.World.BaseTypeTable"/>).
/// </summary>
internal sealed class RosterTypeNames
{
	private readonly UnitTypeNames? _mechs;
	private readonly UnitTypeNames? _flyers;
	private readonly BaseTypeTable? _bases;
	private readonly StringFile? _strings;
	public RosterTypeNames(UnitTypeNames? mechs, UnitTypeNames? flyers, BaseTypeTable? bases, StringFile? strings)
	{
		_mechs = mechs;
		_flyers = flyers;
		_bases = bases;
		_strings = strings;
	}
	/// <summary>A set that names nothing - every name falls back to the type number.</summary>
	public static RosterTypeNames None { get; } = new(null, null, null, null);
	public static RosterTypeNames Load(GameContent content)
		=> new(UnitTypeNames.LoadMechs(content), UnitTypeNames.LoadFlyers(content), BaseTypeTable.Load(content), SimStrings.Load(content, "STRINGS0.STR"));
	/// <summary>What the unit type of a roster entry is called, falling back to the type number where
	/// no name is known.</summary>
	public string Name(MapObject record) => record switch
	{
		MechRosterEntry144 entry => _mechs?[entry.TypeIndex] ?? $"HERC type {entry.TypeIndex}",
		FlyerRosterEntry102 entry => _flyers?[entry.TypeIndex] ?? $"Flyer type {entry.TypeIndex}",
		BaseRosterEntry62 entry => _bases?[entry.TypeIndex] is { } definition
			&& Brirator.Engine.Cockpit.MfdStatusSubject.BaseName(definition, _strings) is { } name
			&& !string.IsNullOrWhiteSpace(name)
			? name
			: $"{(IsVehicle(entry) ? "Ground vehicle" : "Structure")} type {entry.TypeIndex}",
		_ => "A record",
	};
	/// <summary>The title of a structure - a ground vehicle where its type says so.</summary>
	public string StructureTitle(BaseRosterEntry62 structure)
	{
		string kind = IsVehicle(structure) ? "Ground vehicle" : "Structure";
		string? name = _bases?[structure.TypeIndex] is { } definition
			? Brirator.Engine.Cockpit.MfdStatusSubject.BaseName(definition, _strings)
			: null;
		// A blank name is treated as no name.
		return string.IsNullOrWhiteSpace(name) ? $"{kind} with no name on the MFD" : $"{kind}: {name}";
	}
	/// <summary>Whether the type is a vehicle - false where the base table does not say.</summary>
	public bool IsVehicle(BaseRosterEntry62 structure) => _bases?[structure.TypeIndex]?.IsVehicle == true;
	/// <summary>Whether the type cannot be destroyed - false where the base table does not say.</summary>
	public bool IsInvulnerable(int type) => _bases?[type]?.Invulnerable == true;
}
