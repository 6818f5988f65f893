using System;
using System.Linq;
using System.Numerics;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.World;
using ImGuiNET;
namespace Brirator.Engine.Editor;
/// <summary>One trigger area's detail.</summary>
internal sealed class TriggerAreaView
	{
	readonly MissionIndex _index;
	readonly MissionNames _names;
	readonly PointMover _mover;
	readonly AreaEditor _editor;
	readonly AreaPlacing _placing;
	readonly ActionEditor _actions;
	readonly Action<short> _drawTrigger;
	readonly Action<DeleteNamers> _references;
	readonly PointSharers _sharers;
	// The point fields, for a box's corners and a circle's centre.
	readonly PointFields _corners = new();
	// The step the stored radius is kept to, as the radius tooltip tells.
	const int RadiusStep = 10;
	// The radius field as it is edited, so a half-typed number neither snaps nor disturbs anything until it leaves the field.
	short? _radiusDraftFor;
	int _radiusDraft;
	public TriggerAreaView(MissionIndex index, MissionNames names, PointMover mover,
		AreaEditor editor, AreaPlacing placing, ActionEditor actions, Action<short> drawTrigger, Action<DeleteNamers> references, PointSharers sharers)
		{
		_index = index;
		_names = names;
		_mover = mover;
		_editor = editor;
		_placing = placing;
		_actions = actions;
		_drawTrigger = drawTrigger;
		_references = references;
		_sharers = sharers;
		}

	public void Draw(short guid)
		{
		var known = _names.Area(guid);
		EditorText.Wrapped(known.Text);
		if (known.Number is { } number)
			ImGui.TextDisabled(number);
		ImGui.Separator();
		// An area missing from the index still shows why and the delete section, so a reference
		// can be found and cleared.
		if (_index.Area(guid)?.Area is not { } area)
			{
			EditorText.Reason(_editor.WhyFixed(guid));
			DrawDelete(guid);
			return;
			}
		var why = _editor.WhyFixed(guid);
		// Nothing is edited while an area is being placed.
		var idle = why != null || _placing.Active;
		DrawShape(guid, area, idle);
		ImGui.BeginDisabled(idle);
		if (area.Shape == MissionTriggerShape.Circle)
			{
			DrawCorner(guid, 0, "Center", area.A, fixedNow: why != null);
			DrawRadius(guid, area.Radius, fixedNow: why != null);
			}
		else
			{
			DrawCorner(guid, 0, "Corner 1", area.A, fixedNow: why != null);
			DrawCorner(guid, 1, "Corner 2", area.B, fixedNow: why != null);
			// Absolute differences, so corner order does not matter: corners at X 100 and 40 give
			// a width of 60.
			ImGui.Text("Size: " + MissionText.Distance(Math.Abs(area.B.X - area.A.X)) + " by " + MissionText.Distance(Math.Abs(area.B.Y - area.A.Y)));
			EditorText.Note("Height is ignored: the box catches anything over its ground.");
			}
		ImGui.EndDisabled();
		EditorText.Reason(why);
		EditorText.Reason(_editor.Failure);
		// Inside, so what a test does with the area is to hand for editing; an area nothing tests does nothing.
		var anytest = false;
		// Read from the index again, with an empty list if the area is gone.
		foreach (var testedBy in _index.Area(guid)?.TestedBy ?? [])
			{
			ImGui.Separator();
			// Each trigger's widgets get their own ID scope, so two triggers' controls do not
			// clash.
			ImGui.PushID(testedBy);
			_drawTrigger(testedBy);
			ImGui.PopID();
			anytest = true;
			}
		if (!anytest)
			{
			ImGui.Separator();
			EditorText.Note("No trigger tests it, so it does nothing.");
			}
		ImGui.Spacing();
		DrawAddTrigger(guid);
		EditorText.Reason(_actions.Failure);
		DrawDelete(guid);
		}

	/// <summary>Appends a new action testing this area, or one already in the mission, to the area's trigger list.</summary>
	void DrawAddTrigger(short guid)
		{
		ImGui.BeginDisabled(_placing.Active);
		ImGui.SetNextItemWidth(-1);
		if (NameText.BeginCombo("##addtrigger", new RecordName("Add a trigger testing this area", null)))
			{
			if (ImGui.Selectable("New trigger"))
				_actions.RequestCreate(guid);
			// Only triggers that can take this area are offered.
			foreach (var trigger in _index.Actions.Where(trigger => _actions.WhyNoAddArea(trigger.Guid, guid) == null))
				{
				if (NameText.Selectable(_names.Trigger(trigger.Guid), $"add{trigger.Guid}", false))
					_actions.RequestAddArea(trigger.Guid, guid);
				}
			ImGui.EndCombo();
			}
		ImGui.EndDisabled();
		}

	/// <summary>The area's shape, box or circle.</summary>
	void DrawShape(short guid, MissionTriggerArea area, bool fixedNow)
		{
		var circle = area.Shape == MissionTriggerShape.Circle;
		ImGui.AlignTextToFramePadding();
		ImGui.Text("Shape:");
		ImGui.BeginDisabled(fixedNow);
		ImGui.SameLine();
		// RadioButton also returns true when the selected one is clicked again. The shape check
		// requests only a real change.
		if (ImGui.RadioButton("Box##shape", !circle) && circle)
			_editor.RequestShape(guid, false);
		ImGui.SameLine();
		if (ImGui.RadioButton("Circle##shape", circle) && !circle)
			_editor.RequestShape(guid, true);
		ImGui.EndDisabled();
		}

	/// <summary>
	/// One point of the area, a box's corner or a circle's centre, in world units. Its height is ignored, so this is the other two
	/// axes only, and <paramref name="corner"/> is which point it is.
	/// </summary>
	void DrawCorner(short guid, int corner, string label, Vec3i at, bool fixedNow)
		{
		// Height is zeroed, so the field and the mover always see 0 there.
		var here = new Vec3i(at.X, at.Y, 0);
		ImGui.PushID("corner" + corner);
		ImGui.Text(label + ", in world units:");
		// Keyed by area and corner, so each point keeps its own draft.
		var result = _corners.Draw((guid, corner), here, false, true);
		if (result is { } commit)
			_mover.Commit(new AreaCornerTarget(guid, corner), here, commit.X, commit.Y, 0);
		PointFields.BoxWarning(_mover.LoadedBox, here);
		if (!fixedNow)
			_sharers.Draw(_mover.SharersOf(new AreaCornerTarget(guid, corner)), "Also on this spot, moving with it:", true);
		ImGui.PopID();
		}

	/// <summary>
	/// A circle's radius, in world units. Edited through a field like the corners, and committed when the field is left, so half a
	/// number does not reach the map.
	/// </summary>
	void DrawRadius(short guid, int radius, bool fixedNow)
		{
		// A draft left by another area is dropped once no field is being edited.
		if (_radiusDraftFor is { } owner && owner != guid && !ImGui.IsAnyItemActive())
			_radiusDraftFor = null;
		// Only the area that owns the draft shows it; others show the stored radius.
		var shown = _radiusDraftFor == guid ? _radiusDraft : radius;
		var done = false;
		ImGui.PushID("radius");
		ImGui.Text("Radius, in world units:");
		if (Field("##radius", ref shown, ref done))
			{
			_radiusDraftFor = guid;
			_radiusDraft = shown;
			}
		EditorText.Tooltip(fixedNow ? null : $"Kept to the nearest {RadiusStep} units, at most {TriggerAreaEditing.Radius(short.MaxValue)}.");
		// Committed only when the field is left, and only if the stored radius would change.
		if (done && _radiusDraftFor == guid)
			{
			var draft = _radiusDraft;
			// Cleared before committing, so the next frame shows the stored radius.
			_radiusDraftFor = null;
			// The draft is compared after a round trip through the stored form, so a draft that
			// stores as the current radius commits nothing. If the stored form keeps steps of 10,
			// a draft of 253 against 250 changes nothing.
			var keep = TriggerAreaEditing.StoredRadius(draft);
			if (TriggerAreaEditing.Radius(keep) != radius)
				_mover.CommitRadius(guid, draft);
			}
		EditorText.Note(MissionText.Distance(radius));
		ImGui.PopID();
		}

	/// <summary>Deletes the area, or lists what references it.</summary>
	void DrawDelete(short guid)
		{
		ImGui.Separator();
		var blockers = _editor.BlockersOf(guid);
		// Delete is offered only when nothing blocks it.
		if (blockers.None)
			{
			ImGui.BeginDisabled(_placing.Active);
			if (ImGui.Button("Delete"))
				_editor.RequestDelete(guid);
			ImGui.EndDisabled();
			return;
			}
		if (blockers.Fixed is { } why)
			{
			EditorText.Reason(why, "Cannot be deleted: ");
			return;
			}
		ImGui.PushID("delete");
		ImGui.TextWrapped("Cannot be deleted while these reference it:");
		_references(blockers.Names);
		ImGui.PopID();
		}

	// An int field; done turns true when an edit leaves it.
	static bool Field(string label, ref int value, ref bool done)
		{
		ImGui.SetNextItemWidth(ScaledImGui.Scaled(140));
		var changed = ImGui.InputInt(label, ref value);
		// OR-ed, so once set it stays true for the rest of the frame.
		done |= ImGui.IsItemDeactivatedAfterEdit();
		return changed;
		}
	}
