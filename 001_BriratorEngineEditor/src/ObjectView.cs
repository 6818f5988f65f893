/*
 * Draws the inspector form for one selected scene object. It first resolves the object to its
 * planned record and that record's group through the mission index, and draws nothing if either
 * lookup fails. The sections then follow in a fixed top-to-bottom order. Whether the object
 * belongs to the player's squad (planned.Squad) decides which sections appear: group moves, the
 * orders summary, starting condition, radar and own triggers are drawn only for objects outside
 * the squad, and squad members get the picked table and squad-machine controls instead. Changes
 * are handed to the injected helpers (Request, Commit, Reattach), whose Failure or reason text is
 * drawn back under the matching control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The inspector's form for an object placed in the mission. It shows the object's title, its group and orders, and
/// when it is present. It also shows its team and loadout, where it stands and faces, and its own triggers. Last come
/// what it writes when put out of action, the objectives about it, and its deletion.
/// </summary>
internal sealed class ObjectView
{
	private readonly MissionIndex _index;
	private readonly PanelLinks _links;
	private readonly PointMover _mover;
	private readonly TeamField _team;
	private readonly ObjectDeleter _deleter;
	private readonly MemberMover _members;
	private readonly SquadMachinePanel _machine;
	private readonly LoadoutView _loadout;
	private readonly PresentWhenView _presentWhen;
	private readonly PresenceEditor _presence;
	private readonly RandomTableView _tables;
	private readonly ActionEditor _actions;
	private readonly RelatedObjectives _objectives;
	private readonly StartingConditionField _condition;
	private readonly RadarSettingField _radar;
	private readonly HeadingField _heading;
	/// <summary>
	/// The only collaborator this view creates itself; it holds the typed-position input fields
	/// used by DrawPosition.
	/// </summary>
	private readonly PointFields _point = new();

	public ObjectView(MissionIndex index, PanelLinks links, PointMover mover, TeamField team, ObjectDeleter deleter, MemberMover members,
		SquadMachinePanel machine, LoadoutView loadout, PresentWhenView presentWhen, PresenceEditor presence, RandomTableView tables, ActionEditor actions,
		RelatedObjectives objectives, StartingConditionField condition, RadarSettingField radar, HeadingField heading)
	{
		_index = index;
		_links = links;
		_mover = mover;
		_team = team;
		_deleter = deleter;
		_members = members;
		_machine = machine;
		_loadout = loadout;
		_presentWhen = presentWhen;
		_presence = presence;
		_tables = tables;
		_actions = actions;
		_objectives = objectives;
		_condition = condition;
		_radar = radar;
		_heading = heading;
	}

	public void Draw(SceneObject sel)
	{
		// An object with no planned record, or one whose group is missing, gets an empty panel
		// with not even a title.
		PlannedObject? planned = _index.Planned(sel);
		if (planned == null)
		{
			return;
		}

		PlannedGroup? group = _index.Group(planned.Group);
		if (group == null)
		{
			return;
		}

		ImGui.TextWrapped(Title(planned));
		ImGui.AlignTextToFramePadding();
		ImGui.Text("Group:");
		ImGui.SameLine();
		_links.ShortLayoutGroup(group.Guid);

		// Squad members cannot be moved between groups here, and their group's orders are not
		// listed.
		if (!planned.Squad)
		{
			DrawMoveTo(sel, planned, group);
			DrawOrders(group);
		}

		// The same presence target feeds both the present-when controls and the group-left-empty
		// control, which also needs the group guid.
		PresenceTarget presence = _presence.ObjectTarget(sel);
		_presentWhen.Draw(presence);
		_presentWhen.DrawGroupLeftEmpty(presence, group.Guid);
		if (planned.Squad)
		{
			_tables.DrawPickedTable(planned.Key.Row, planned.Key.Guid);
		}

		ImGui.Separator();
		_team.Draw(group.Guid, ofMember: true);
		_loadout.Draw(sel);

		ImGui.Separator();
		// A group that is off the scene gets no position editor, but the heading below is still
		// drawn for it.
		if (!group.OffScene)
		{
			DrawPosition(sel, planned, group);
		}

		_heading.DrawObject(planned.Key, sel.Object.Heading);

		if (!planned.Squad)
		{
			_condition.Draw(planned.Key);
			_radar.Draw(planned.Key);
			if (planned.Kind == MissionUnitKind.Structure && _links.Names.Types.IsInvulnerable(planned.TypeIndex))
			{
				EditorText.Note("Can't be destroyed: a structure of its type takes no damage.");
			}
		}
		else if (planned.MemberIndex == 0)
		{
			// Within a squad, member index 0 is drawn with the player's machine controls, and
			// every other member is drawn by its guid.
			_machine.DrawPlayer();
		}
		else
		{
			_machine.DrawSquadmateObject(planned.Key.Guid);
		}

		// The off-scene note takes precedence, so a group that is both off the scene and waiting
		// shows only the off-scene note.
		if (group.OffScene)
		{
			EditorText.Note(MissionText.OffScene(group.ArrivalVerb, member: true));
		}
		else if (group.Waiting)
		{
			ImGui.TextWrapped("Its group is waiting on a trigger: nothing of it is drawn or ticked until that activates, and this position is a "
				+ "placeholder unless the group arrives in place.");
		}

		if (!planned.Squad)
		{
			DrawOwnActions(planned.Key);
		}

		OutOfActionWrites(planned);
		_objectives.Draw(_index.ObjectivesAbout(planned.Key), new ObjectSelection(planned.Key.Row, planned.Key.Guid));
		DeleteControls(sel);
		DrawAdvanced(sel, planned);
	}

	private void DrawMoveTo(SceneObject sel, PlannedObject planned, PlannedGroup group)
	{
		ImGui.SetNextItemWidth(-1f);
		if (EditorText.BeginCombo("##moveTo", "Move to another group...", ImGuiComboFlags.None))
		{
			// Set for every candidate that passes the filter, including disabled ones, so the "no
			// other group" line appears only when no group of the same kind exists at all.
			bool any = false;
			foreach (PlannedGroup other in _index.Groups)
			{
				if (other.Guid == group.Guid || other.IsSquad || other.Kind != planned.Kind)
				{
					continue;
				}

				any = true;
				string? why = _members.WhyNoMove(sel, other.Guid);
				RecordName name = _links.Names.Group(other.Guid);
				// Disabled rather than absent, so the reason can be shown on hover.
				ImGuiSelectableFlags flags = why != null ? ImGuiSelectableFlags.Disabled : ImGuiSelectableFlags.None;
				// The row's top edge and width are taken before the selectable is drawn. The hover
				// rectangle then runs from there down to the cursor after it, which lets the
				// reason show over a disabled row.
				System.Numerics.Vector2 rowTop = ImGui.GetCursorScreenPos();
				float rowWidth = ImGui.GetContentRegionAvail().X;
				if (NameText.Selectable(name, $"to{other.Guid}", default, default, flags))
				{
					_members.Request(sel, other.Guid);
				}

				if (why != null && ImGui.IsMouseHoveringRect(rowTop, new System.Numerics.Vector2(rowTop.X + rowWidth, ImGui.GetCursorScreenPos().Y)))
				{
					ImGui.SetTooltip(why);
				}
			}

			if (!any)
			{
				ImGui.TextDisabled("No other group of its kind.");
			}

			ImGui.EndCombo();
		}

		// Drawn outside the combo, so a failed move stays visible after the popup closes.
		EditorText.Reason(_members.Failure);
	}

	private void DrawOrders(PlannedGroup group)
	{
		MissionNames names = _links.Names;
		var lines = new System.Collections.Generic.List<string>();
		// Slot index is the order's playing position, and -1 marks an empty slot. Both empty slots
		// and guids with no order record are skipped without renumbering, so slot 2 is still
		// labelled Ordinal(3).
		for (int slot = 0; slot < group.Orders.Count; slot++)
		{
			if (group.Orders[slot] == -1)
			{
				continue;
			}

			MissionOrder22? order = _index.Layout.Entry<MissionOrder22>(group.Orders[slot])?.Fields;
			if (order == null)
			{
				continue;
			}

			string line = $"{MissionText.Ordinal(slot + 1)} order: {MissionText.OrderVerb(order.Verb)}";
			// A route is named only for the first slot, even when a later order's RouteRef is set.
			if (slot == 0 && order.RouteRef != -1)
			{
				line += $", on {names.RouteInSentence(order.RouteRef)}";
			}

			if (order.SubjectKind != -1)
			{
				// A subject kind of 0 is named as a group; any other kind is resolved through
				// Subject.
				line += $", target: {(order.SubjectKind == 0 ? names.GroupInSentence(order.SubjectRef) : names.Subject(order.SubjectKind, order.SubjectRef).Full)}";
			}

			lines.Add(line);
		}

		if (lines.Count == 0)
		{
			return;
		}

		// Grouping the lines makes them one item, so the tooltip that follows covers the whole
		// block rather than only the last line.
		ImGui.BeginGroup();
		foreach (string line in lines)
		{
			EditorText.Wrapped(line);
		}

		ImGui.EndGroup();
		EditorText.Tooltip("Orders are controlled by the group.");
	}

	private string Title(PlannedObject planned)
	{
		// A structure gets its structure title rather than its type name.
		MapObject? structure = _index.Layout.Entry(planned.Key.Row, planned.Key.Guid)?.Fields;
		// Only a BaseRosterEntry62 record gets a structure title; any other record, or a missing
		// one, falls back to the type name.
		return structure is BaseRosterEntry62 structureRecord ? _links.Names.Types.StructureTitle(structureRecord) : _links.Names.TypeName(planned.Key);
	}

	private void DrawPosition(SceneObject sel, PlannedObject planned, PlannedGroup group)
	{
		Vec3i pos = sel.Object.Position;
		string? lockedTo = _mover.WhyFixed(sel);
		// A fixed position is shown as read-only text with its reason, and the early return also
		// hides the return-to-formation button and the formation note.
		if (lockedTo != null)
		{
			ImGui.Text($"Position: {pos.X}, {pos.Y}, {pos.Z} units");
			ImGui.Text($"          {Meters(pos)}");
			EditorText.Reason(lockedTo);
			return;
		}

		// When the object has no height of its own, Z is left out of the fields and shown as a
		// note, because the ground under it decides it.
		bool editZ = PointMover.HasOwnHeight(sel);
		ImGui.Text("Position, in world units:");
		ImGui.PushID("position");
		Vec3i? typed = _point.Draw(sel, pos, editZ, enabled: true);
		ImGui.PopID();
		if (!editZ)
		{
			EditorText.Note($"Z: {pos.Z}, from the ground under it");
		}

		EditorText.Note(Meters(pos));
		// Non-null only on a frame where a field was changed; the old position is passed along
		// with the new coordinates.
		if (typed != null)
		{
			Vec3i target = typed.Value;
			_mover.Commit(new ObjectTarget(planned.Key), pos, target.X, target.Y, target.Z);
		}

		// Reads the position from the object again instead of using pos, so a position just
		// committed can be checked against the loaded box.
		PointFields.BoxWarning(_mover.LoadedBox, sel.Object.Position);

		if (_mover.StandsOnOwnPoint(planned.Key))
		{
			ImGui.AlignTextToFramePadding();
			ImGui.TextUnformatted("Stands at a position of its own.");
			ImGui.SameLine();
			if (ImGui.Button("Return to formation"))
			{
				_mover.Reattach(planned.Key);
			}

			EditorText.Tooltip("Drops its own position, so it stands on its place in its group's formation again.");
			EditorText.Reason(_mover.Failure);
		}

		// A mech or vehicle that is not its group's leader holds formation on the leader.
		if ((planned.Kind == MissionUnitKind.Mech || planned.Kind == MissionUnitKind.Vehicle) && group.Members.Count > 1
			&& group.Members[0] != planned.Key)
		{
			ImGui.TextWrapped("Once the mission runs it holds formation on its group's leader, so it can move off a point given here.");
		}
	}

	/// <summary>An object's position in metres.</summary>
	private static string Meters(Vec3i pos) => $"{pos.X / 166.66667f:F1}, {pos.Y / 166.66667f:F1}, "
		+ $"{pos.Z / 166.66667f:F1} m";

	/// <summary>
	/// An object's own triggers: the action it activates when engaged and the one it activates when defeated.
	/// </summary>
	private void DrawOwnActions(ObjectKey key)
	{
		// Engagement and defeat refs come from whichever of the three roster record types the
		// entry is. Any other record, or none, counts as -1 for both, meaning no trigger.
		short engagement;
		short defeat;
		switch (_index.Layout.Entry(key.Row, key.Guid)?.Fields)
		{
			case MechRosterEntry144 mech:
				(engagement, defeat) = (mech.EngagementActionRef, mech.DefeatActionRef);
				break;
			case FlyerRosterEntry102 flyer:
				(engagement, defeat) = (flyer.EngagementActionRef, flyer.DefeatActionRef);
				break;
			case BaseRosterEntry62 structure:
				(engagement, defeat) = (structure.EngagementActionRef, structure.DefeatActionRef);
				break;
			default:
				(engagement, defeat) = (-1, -1);
				break;
		}

		ImGui.Separator();
		// One reason disables both combos at once and is drawn once below them.
		string? why = _actions.WhyNoObjectAction(key);
		// The same distance text is used for all three range clauses in the engagement tooltip.
		string wherein = MissionText.Metres(50000);
		OwnAction("When engaged, activates", key, defeatedNotEngaged: false, engagement, why,
			$"A trigger set here activates when it is engaged: its own side spots an enemy within {wherein} of it (the player's own "
			+ $"sightings don't count), it and an enemy within {wherein} each know the other is there, an enemy within {wherein} hits "
			+ "it or anything on its side, or an enemy hits it while it is that enemy's selected target. It cannot activate while the player's ECM jams it.");
		OwnAction("When defeated, activates", key, defeatedNotEngaged: true, defeat, why,
			"A trigger set here activates when it the unit defeated (destroyed, immobilized, or left with no working weapon).");
		EditorText.Reason(why);
		EditorText.Reason(_actions.Failure);
	}

	private void OwnAction(string label, ObjectKey key, bool defeatedNotEngaged, short current, string? why, string whenTip)
	{
		// A ref that does not resolve to an action is treated as none, so the combo and the
		// trigger link never point at a missing action.
		if (_index.Action(current) == null)
		{
			current = -1;
		}

		// Both combos share the "##own" id, so pushing the label keeps their ImGui ids apart.
		ImGui.PushID(label);
		ImGui.AlignTextToFramePadding();
		ImGui.TextUnformatted($"{label}:");
		EditorText.Tooltip(whenTip);
		// When non-null, choosing no action is disabled and this text is passed to the combo as
		// the reason.
		string? inWhatAction = _actions.WhyNoNone(key, defeatedNotEngaged);
		ImGui.SameLine();
		ImGui.SetNextItemWidth(-1f);
		ImGui.BeginDisabled(why != null);
		// The pattern matches only on the frame a choice is made, so a request is sent only when
		// the user picks.
		if (ActionChoice.Draw("##own", current, _index, _links.Names, inWhatAction == null, inWhatAction) is { } chosen)
		{
			_actions.RequestObjectAction(key, defeatedNotEngaged, chosen);
		}

		ImGui.EndDisabled();
		// The trigger link appears only when an action is set.
		if (current != -1)
		{
			_links.Trigger(current, reserve: 0f);
		}

		ImGui.PopID();
	}

	/// <summary>A unit or structure's out-of-action variable writes: what its own record orders when the mission counts it beaten.</summary>
	private void OutOfActionWrites(PlannedObject planned)
	{
		// Mechs get the wider heading because for them immobilized counts as out of action too.
		string heading = planned.Kind == MissionUnitKind.Mech ? "When destroyed or immobilized, sets campaign variables" : "When destroyed, sets campaign variables";
		// Takes each roster type's out-of-action report array and pairs it into (variable number,
		// value) writes; other records give an empty list.
		IReadOnlyList<(short Number, short Value)> writes = CampaignVariableWrites.Interleaved(_index.Layout.Entry(planned.Key.Row, planned.Key.Guid)?.Fields switch
		{
			MechRosterEntry144 mech => mech.OutOfActionReport,
			FlyerRosterEntry102 flyer => flyer.OutOfActionReport,
			BaseRosterEntry62 structure => structure.OutOfActionReport,
			_ => Array.Empty<short>(),
		});
		// Entries with a negative number are not real writes, so the section is hidden when none
		// remain.
		if (!writes.Any(write => write.Number >= 0))
		{
			return;
		}

		// A squad member still gets the heading when its record lists writes, but with a note that
		// none take effect instead of the list.
		if (planned.Squad)
		{
			ImGui.Separator();
			ImGui.TextWrapped($"{heading}:");
			EditorText.Note("None in play: a HERC of the player's squad sets none of its own, whatever its record lists.");
			return;
		}

		CampaignVariableWrites.DrawReadOnly(heading, WriteLayer.OutOfAction, writes);
	}

	private void DeleteControls(SceneObject sel)
	{
		ImGui.Separator();
		DeleteBlockers blockers = _deleter.BlockersOf(sel);
		// With no blockers, the delete button appears along with each group that is removed
		// because this object is its last member.
		if (blockers.None)
		{
			if (ImGui.Button("Delete"))
			{
				_deleter.Request(sel);
			}

			// Groups that would go with it rather than stay behind empty.
			foreach ((short removedGroup, DeleteNamers removed) in blockers.RemovedGroups)
			{
				ImGui.PushID($"goes{removedGroup}");
				ImGui.AlignTextToFramePadding();
				ImGui.Text("Deleted with it, as it is the last member:");
				_links.LayoutGroup(removedGroup);
				ImGui.PopID();
			}

			return;
		}

		// A fixed reason replaces the reference list entirely.
		if (blockers.Fixed is { } why)
		{
			EditorText.Reason(why, "Cannot be deleted: ");
			return;
		}

		ImGui.PushID("delete");
		ImGui.TextWrapped("Cannot be deleted while these reference or need it:");
		_links.References(blockers.Object, null, blockers.OwnTriggers);
		// A removed group is listed only when something still references it.
		foreach ((short removedGroup, DeleteNamers removed) in blockers.RemovedGroups.Where(entry => entry.Item2.Any))
		{
			ImGui.PushID($"last{removedGroup}");
			ImGui.Spacing();
			ImGui.TextWrapped("It is the last member of its group, which would go with it. These reference the group:");
			_links.References(removed, null, null);
			ImGui.PopID();
		}

		ImGui.PopID();
	}

	/// <summary>
	/// The editor-only facts about an object, behind an "Advanced" header: its type number, its model, triangle count
	/// and texture, and its hit radius.
	/// </summary>
	private static void DrawAdvanced(SceneObject sel, PlannedObject planned)
	{
		// Everything below is drawn only while the header is expanded.
		if (!ImGui.CollapsingHeader("Advanced"))
		{
			return;
		}

		ImGui.Text($"Type number: {planned.TypeIndex}");
		SceneModel? model = sel.Model;
		if (model != null)
		{
			ImGui.Text($"Model: {model.Key}");
			// Integer division of the vertex count, so 36 vertices shows 12 triangles.
			ImGui.Text($"Triangles: {model.TriangleVertexCount / 3}");
			ImGui.Text(model.Atlas is { } atlas ? $"Texture: {atlas.FrameCount} frames ({atlas.Width}x{atlas.Height})" : "Texture: none");
		}

		ImGui.Text($"Hit radius: {sel.Object.HitRadius} units");
	}
}
