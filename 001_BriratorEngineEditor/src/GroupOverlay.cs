using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>The mission's groups drawn over the viewport: outlines of selected and waiting objects, a selected group's start and heading arrow,
/// lines to the subjects of its orders, and labels for waiting groups, orders and objects that do not always spawn.</summary>
internal sealed class GroupOverlay
{
	/// <summary>An arrow's length.</summary>
	private const int ArrowLength = 8000;

	/// <summary>An arrow head's length.</summary>
	private const int ArrowHeadLength = 2500;

	/// <summary>The colour of a waiting group's outline and label.</summary>
	private static readonly Vector3 WaitingColor = new(0.55f, 0.6f, 0.72f);

	/// <summary>The colour of a selected group's lines to the subjects of its orders and of their labels.</summary>
	private static readonly Vector3 SubjectColor = new(1.0f, 0.5f, 0.8f);

	/// <summary>The colour of the label on a map object that only spawns in some of the mission's runs
	/// (<see cref="RecordEntry.Presence"/>).</summary>
	private static readonly Vector3 NotAlwaysColor = new(1.0f, 0.75f, 0.35f);

	private readonly MissionIndex _index;
	private readonly DrapedLines _drape;
	private readonly ScenePicker _picker;

	/// <summary>A screen label for a map object whose presence says it is not there all the time (<see cref="NotAlwaysColor"/>); short enough that
	/// it fits next to the mark it explains.</summary>
	private const string NotAlwaysPresent = "Not always present";

	public GroupOverlay(MissionIndex index, DrapedLines drape, ScenePicker picker)
	{
		_index = index;
		_drape = drape;
		_picker = picker;
	}

	/// <summary>Outlines every object the selection stands for in the selection colour and, when the settings ask for it, every waiting one in
	/// <see cref="WaitingColor"/>.</summary>
	public void DrawObjects(WireframeRenderer wireframe, Camera camera, float aspect, EditorSettings settings, SelectionState selection)
	{
		HashSet<SceneObject> highlighted = HighlightedObjects(selection);

		// The selection outline wins. An object that is both highlighted and waiting gets one box,
		// in the selection colour.
		foreach (Pickable pickable in _picker.Pickables)
			if (highlighted.Contains(pickable.SceneObject))
				wireframe.DrawBox(camera, pickable.CenterRender, pickable.RadiusRender, MissionOverlay.SelectedColor, aspect);
			else if (settings.WaitingGroups == WaitingGroupDisplay.Outlined && _index.IsWaiting(pickable.SceneObject))
				wireframe.DrawBox(camera, pickable.CenterRender, pickable.RadiusRender, WaitingColor, aspect);
	}

	/// <summary>What must be outlined as selected: the selected object, the members of a selected group, or the subjects of a selected
	/// objective.</summary>
	private HashSet<SceneObject> HighlightedObjects(SelectionState selection)
	{
		switch (selection.Current)
		{
			case ObjectSelection objectSelection:
				return _index.ObjectOf(objectSelection) is { } objects ? [objects] : [];
			case GroupSelection { Guid: var guid }:
				return _index.MembersOf(guid).ToHashSet();
			// An objective index with no matching entry falls through to the default, which
			// outlines nothing.
			case ObjectiveSelection sel when _index.Layout.Objectives.FirstOrDefault(objective => objective.Index == sel.Record) is { } objective:
				return _index.SubjectObjects(objective.Fields).ToHashSet();
			default:
				return [];
		}
	}

	/// <summary>The group selected, if it is a group that has a start on the scene (<see cref="PlannedGroup.OffScene"/>).</summary>
	private PlannedGroup? SelectedGroup(SelectionState selection)
	{
		// A group off the scene has no start point, so it gets no arrow, no lines and no order
		// labels.
		if (selection.Current is GroupSelection { Guid: var guid } && _index.Group(guid) is { OffScene: false } found)
			return found;

		return null;
	}

	/// <summary>A selected group's own arrows and the line to each of its resolvable subjects.</summary>
	public void DrawSelectedGroup(WireframeRenderer wireframe, Camera camera, float aspect, SelectionState selection)
	{
		PlannedGroup? group = SelectedGroup(selection);
		if (group is null)
			return;

		MissionGroupSetup setup = group.Setup;
		List<Vector3> lines = [];
		_drape.AddPost(lines, setup.Point.X, setup.Point.Y, 10_000);
		AddArrow(lines, setup.Point, setup.Heading);
		MissionOverlay.DrawLines(wireframe, camera, aspect, lines, MissionOverlay.SelectedColor);

		List<Vector3> edges = [];

		// Subjects leaves out orders whose subject has no place on the scene, so those orders get
		// no line.
		foreach ((int _, short _, Vec3i at) in Subjects(group))
			_drape.AddEdge(edges, setup.Point, at);

		MissionOverlay.DrawLines(wireframe, camera, aspect, edges, SubjectColor);
	}

	/// <summary>Labels each waiting group with the trigger it waits on, when the settings show them, and each of the selected group's orders with
	/// its number and verb, then the presence labels, all in the background draw list (<see cref="MissionOverlay.Label"/>).</summary>
	public void DrawLabels(Camera camera, EditorSettings settings, SelectionState selection)
	{
		ImDrawListPtr drawList = ImGui.GetBackgroundDrawList();
		ScreenProjection project = new(camera);
		Dictionary<(int X, int Y), int> stacked = [];
		float lineHeight = ImGui.GetTextLineHeightWithSpacing();

		// Two labels at one xy would draw on top of each other, so each one claims a further line under that spot and the count of those already
		// made there is its offset.
		void StackedLabel(Vec3i point, string text, Vector3 color)
		{
			// A point that does not reach the screen returns before claiming a line, so it leaves
			// no gap in the stack.
			if (project.ToScreen(_drape.OnGround(point.X, point.Y)) is not { } at)
				return;

			// Keyed on xy only, so points that differ just in height still stack. A waiting-group
			// label and an order label at one spot land at offsets of 0 and one line height.
			var cell = (point.X, point.Y);
			int nth = stacked.GetValueOrDefault(cell);
			stacked[cell] = nth + 1;

			MissionOverlay.Label(drawList, at + new Vector2(ScaledImGui.Scaled(8f), nth * lineHeight), text, color);
		}

		if (settings.WaitingGroups != WaitingGroupDisplay.Hidden)
			foreach (PlannedGroup group in _index.Groups)
				if (group.Waiting && !group.OffScene && _index.MembersOf(group.Guid).Count > 0 && _index.Action(group.DeploymentAction) is { } action)
					StackedLabel(group.Setup.Point,
						$"Group {group.Number}: waits on trigger {action.Number}, {MissionText.ArrivalKind(group.ArrivalVerb)}",
						WaitingColor);

		if (SelectedGroup(selection) is { } selected)
			foreach ((int index, short verb, Vec3i at) in Subjects(selected))
				StackedLabel(at, MissionText.Ordinal(index + 1) + " order: " + MissionText.OrderVerb(verb), SubjectColor);

		DrawPresenceLabels(drawList, project);
	}

	/// <summary>Each map object that is not there all the time gets <see cref="NotAlwaysPresent"/>'s label just above its mark, where that point
	/// reaches the screen.</summary>
	private void DrawPresenceLabels(ImDrawListPtr drawList, ScreenProjection project)
	{
		foreach (Pickable pickable in _picker.Pickables)
		{
			if (_index.KeyOf(pickable.SceneObject) is not { } key)
				continue;

			// An object with no entry counts as always there and gets no label.
			if (_index.Layout.Entry(key.Row, key.Guid)?.Presence.Always ?? true)
				continue;

			// Raised by the radius so the label sits at the top of the mark rather than at its
			// centre.
			Vector3 anchor = pickable.CenterRender + new Vector3(0, pickable.RadiusRender, 0);

			if (project.ToScreen(anchor) is not { } at)
				continue;

			MissionOverlay.Label(drawList, at + new Vector2(ScaledImGui.Scaled(6f), 0), NotAlwaysPresent, NotAlwaysColor);
		}
	}

	/// <summary>Every order of <paramref name="group"/> whose subject has a place on the scene, in order, each with its index and its
	/// verb.</summary>
	private IEnumerable<(int Index, short Verb, Vec3i At)> Subjects(PlannedGroup group)
	{
		for (int nth = 0; nth < group.Orders.Count; nth++)
		{
			// -1 marks an empty order slot.
			if (group.Orders[nth] == -1)
				continue;

			MissionOrder22? fields = _index.Layout.Entry<MissionOrder22>(group.Orders[nth])?.Fields;

			// A subject reference of -1 means the order names no subject.
			if (fields is null || fields.SubjectRef == -1)
				continue;

			Vec3i? at = (MissionOrderSubject)fields.SubjectKind switch
			{
				MissionOrderSubject.Group => _index.Group(fields.SubjectRef) is { OffScene: false } subject ? subject.Setup.Point : null,
				MissionOrderSubject.Object => ObjectAt(new ObjectKey(MsnRow.Object, fields.SubjectRef)),
				MissionOrderSubject.Unit => ObjectAt(new ObjectKey(MsnRow.Unit, fields.SubjectRef)),
				MissionOrderSubject.Plane => ObjectAt(new ObjectKey(MsnRow.Plane, fields.SubjectRef)),
				_ => null
			};

			if (at is not { } position)
				continue;

			yield return (nth, fields.Verb, position);
		}
	}

	private Vec3i? ObjectAt(ObjectKey key)
	{
		if (_index.ObjectOf(key) is not { } sceneObject || !_index.InScene(sceneObject))
			return null;

		return sceneObject.Object.Position;
	}

	/// <summary>An arrow from <paramref name="from"/> along <paramref name="heading"/> (<see cref="BinaryAngle"/>): the shaft and the two strokes
	/// of its head.</summary>
	private void AddArrow(List<Vector3> into, Vec3i from, int heading)
	{
		Vec3i Along(Vec3i origin, int angle, int length)
		{
			float radians = BinaryAngle.ToRadians(angle);
			// Angle 0 points along +Y and the X term is negated. Heading 0 from (0, 0) with length
			// 8000 gives (0, 8000, 0).
			return new Vec3i(origin.X + (int)(-MathF.Sin(radians) * length), origin.Y + (int)(MathF.Cos(radians) * length), 0);
		}

		Vec3i tip = Along(from, heading, ArrowLength);
		_drape.AddEdge(into, from, tip);

		// The two head strokes leave the tip 5461 units either side of the reversed heading, each
		// ArrowHeadLength long.
		int back = heading + 32768;
		_drape.AddEdge(into, tip, Along(tip, back - 5461, ArrowHeadLength));
		_drape.AddEdge(into, tip, Along(tip, back + 5461, ArrowHeadLength));
	}
}
