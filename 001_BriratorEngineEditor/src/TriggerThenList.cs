/*
 * Draws what happens when a trigger fires: the groups it brings in, the group orders it ends, the
 * countdowns it starts, the campaign variables it sets and the message it sends, plus an Add...
 * popup for each kind. Edits made here never change the mission directly; each one goes to the
 * action editor as a request. Countdown entries are drawn by a helper that calls back into
 * DrawRunsOut and SummaryRunsOut, so a countdown's own trigger is listed by this same code. A set
 * of trigger guids, seeded with the first trigger, travels through those calls. Draw gives the
 * editable form and DrawSummary a read-only one.
 */
using System.Numerics;

using Brirator.Engine.Content;

using DorbeVia.Core.Data.File.Msn;

using ImGuiNET;

namespace Brirator.Engine.Editor;

internal sealed class TriggerThenList
{
	private readonly MissionIndex _index;
	private readonly ActionEditor _editor;
	private readonly PanelLinks _links;
	private readonly TriggerMessages _messages;
	private readonly TriggerThenCountdowns _countdowns;
	/// <summary>
	/// Owned by this list alone; it draws the campaign variable rows and hands back what the user
	/// asked for.
	/// </summary>
	private readonly CampaignVariableWrites _writes = new();

	public TriggerThenList(
		MissionIndex index,
		ActionEditor editor,
		PanelLinks links,
		TriggerMessages messages
	)
	{
		_index = index;
		_editor = editor;
		_links = links;
		_messages = messages;
		// The countdown helper gets this object's runs-out methods as callbacks, so the trigger a
		// countdown fires when it runs out is drawn with the same list, nested under the
		// countdown.
		_countdowns = new(index, editor, links, DrawRunsOut, SummaryRunsOut);
	}

	private MissionDocument Source => _editor.Source;
	private MissionLayout Layout => _index.Layout;
	private MissionNames Names => _links.Names;

	private static float MenuWidth => Brirator.Engine.Platform.ScaledImGui.Scaled(408);

	/// <summary>Draws what the trigger makes happen.</summary>
	public void Draw(short guid, MissionAction82 fields, bool locked) =>
		DrawList(
			guid,
			fields,
			locked,
			"Then:",
			"Nothing happens when it fires yet: Add... lists what can.",
			[guid]
		);

	/// <summary>Lists what the trigger makes happen, for a description.</summary>
	public void DrawSummary(short guid, MissionAction82 fields)
	{
		ImGui.Text("Then:");
		ImGui.Indent();
		// A false result means no follower, write or message was drawn, so the note stands in for
		// an empty list.
		if (!DrawSummaryEntries(guid, fields, [guid]))
		{
			EditorText.Note("nothing happens when it fires");
		}
		ImGui.Unindent();
	}

	private void DrawList(
		short guid,
		MissionAction82 fields,
		bool locked,
		string heading,
		string none,
		HashSet<short> chain
	)
	{
		IReadOnlyList<TriggerFollower> follows = _index.Links(guid).Follows;
		ImGui.AlignTextToFramePadding();
		ImGui.Text(heading);
		ImGui.SameLine();
		DrawAddMenu(guid, follows, locked);

		ImGui.Indent();
		// The single | is needed: unlike ||, it does not short-circuit, so every section still
		// draws after an earlier one has returned true, and any ends up true if at least one drew.
		bool any =
			DrawGroups(guid, fields, follows.OfType<BringsInGroup>().ToList(), locked)
			| DrawOrders(guid, follows.OfType<EndsOrder>().ToList(), locked)
			| _countdowns.Draw(guid, follows.OfType<StartsCountdown>().ToList(), locked, chain)
			| DrawWrites(guid, locked) | DrawMessage(guid, locked);
		if (!any)
		{
			EditorText.Note(none);
		}
		ImGui.Unindent();
	}

	private void DrawRunsOut(short trigger, bool locked, HashSet<short> chain)
	{
		// A countdown whose trigger entry is not in the layout draws nothing at all, not even the
		// empty note.
		MissionAction82? fireFields = Layout.Entry<MissionAction82>(trigger)?.Fields;
		if (fireFields != null)
		{
			DrawList(
				trigger,
				fireFields,
				locked || _editor.WhyFixed(trigger) != null,
				"when it runs out:",
				"Nothing happens when it runs out yet: Add... lists what can.",
				chain
			);
		}
	}

	private void SummaryRunsOut(short trigger, HashSet<short> chain)
	{
		MissionAction82? fireFields = Layout.Entry<MissionAction82>(trigger)?.Fields;
		if (fireFields != null && !DrawSummaryEntries(trigger, fireFields, chain))
		{
			EditorText.Note("nothing happens when it runs out");
		}
	}

	private bool DrawSummaryEntries(
		short guid,
		MissionAction82 fields,
		HashSet<short> chain
	)
	{
		IReadOnlyList<TriggerFollower> follows = _index.Links(guid).Follows;
		bool any = false;
		foreach (TriggerFollower follower in follows)
		{
			// Pushing an ID per follower keeps ImGui widget IDs apart when several followers draw
			// the same kind of link.
			ImGui.PushID(follower.GetHashCode());
			switch (follower)
			{
				case BringsInGroup bring:
				{
					// Every brought-in group shares the trigger's single verb, so the same preface
					// is built for each one.
					string preface = " arrives " + MissionText.ArrivalKind(fields.Verb);
					_links.ShortLayoutGroup(bring.Group, EditorText.AfterRoom(preface));
					EditorText.After(preface);
					break;
				}
				case EndsOrder ends:
				{
					// Slots are zero-based and ordinals one-based: slot 0 is shown as the first
					// order.
					string preface = " moves on from its " + MissionText.Ordinal(ends.Slot + 1) + " order";
					_links.ShortLayoutGroup(ends.Group, EditorText.AfterRoom(preface));
					EditorText.After(preface);
					break;
				}
				case StartsCountdown contd:
					_countdowns.DrawSummary(contd.Countdown, chain);
					break;
			}
			ImGui.PopID();
			// Any follower counts as content, including one that matches none of the cases and so
			// draws nothing.
			any = true;
		}

		any |= CampaignVariableWrites.DrawLines(WriteLayer.Action, Writes(guid));

		// A negative slot means the trigger sends no message.
		short slot = ActionEditing.Message(Source, guid);
		if (slot >= 0)
		{
			int training = TriggerMessages.TrainingNumber(Layout);
			EditorText.Wrapped("Sends: " + (_messages.Text(training, slot) ?? NotInFile(training)));
			// The message goes out once per campaign variable set, so with none set it is never
			// sent.
			if (Posts(guid) == 0)
			{
				EditorText.Note("never sent: it sets no campaign variable");
			}
			any = true;
		}
		return any;
	}

	private bool DrawGroups(
		short guid,
		MissionAction82 fields,
		IReadOnlyList<BringsInGroup> groups,
		bool locked
	)
	{
		if (groups.Count == 0)
		{
			return false;
		}

		ImGui.Text("Brings in:");
		ImGui.Indent();
		foreach (BringsInGroup bring in groups)
		{
			// Keyed by the group guid so each row's Remove button has its own ID.
			ImGui.PushID("bring" + bring.Group);
			_links.LayoutGroup(bring.Group, EditorText.ButtonRoom("Remove"));
			ImGui.SameLine();
			RemoveButton(guid, bring, locked, "Removing it puts the group in the mission from the start.");
			ImGui.PopID();
		}

		// The verb is per trigger: every group a trigger brings in arrives the same way.
		ImGui.AlignTextToFramePadding();
		ImGui.Text("Arrives:");
		ImGui.SameLine();
		ImGui.SetNextItemWidth(-1);
		ImGui.BeginDisabled(locked);
		string shown = MissionText.ArrivalChoice(fields.Verb);
		if (EditorText.BeginCombo("##arrives", shown))
		{
			foreach (short choice in MissionText.Arrivals)
			{
				string forced = MissionText.ArrivalChoice(choice);
				// Selectable is true on the click frame; comparing the labels skips a request when
				// the shown arrival is picked again.
				if (ImGui.Selectable(forced, forced == shown) && forced != shown)
				{
					_editor.RequestVerb(guid, choice);
				}
			}
			ImGui.EndCombo();
		}
		else
		{
			// The tooltip is shown only while the combo is closed, so it does not cover the open
			// list.
			EditorText.Tooltip(MissionText.ArrivalNote(fields.Verb)
				+ "\n\n" + (groups.Count > 1
					? "These groups arrive the same way: the arrival is set on the trigger, for every group it brings in."
					: "The arrival is set on the trigger: every group it brings in arrives the same way."));
		}
		ImGui.EndDisabled();
		// Stored values outside 0 to 5 match no choice in the combo; the note shows the raw value.
		if (fields.Verb is < 0 or > 5)
		{
			EditorText.Note($"Stored as {fields.Verb}: the group arrives in place.");
		}
		ImGui.Unindent();
		return true;
	}

	private bool DrawOrders(short guid, IReadOnlyList<EndsOrder> orders, bool locked)
	{
		if (orders.Count == 0)
		{
			return false;
		}

		EditorText.Wrapped("Moves these groups on to their next order:");
		ImGui.Indent();
		foreach (EndsOrder ends in orders)
		{
			ImGui.PushID($"ends{ends.Group}.{ends.Slot}");
			string order = ", from its " + OrderName(ends.Group, ends.Slot);
			float remove = EditorText.ButtonRoom("Remove");
			// Room left beside the group link is the Remove button plus the order text, with the
			// text's share capped at half of what the button leaves. With 400 available, a 60
			// button and 200 of text: min(200, 170) = 170, so 230 is kept.
			_links.ShortLayoutGroup(
				ends.Group,
				remove + float.Min(EditorText.TextRoom(order), (ImGui.GetContentRegionAvail().X - remove) / 2)
			);
			// No spacing, so the order text reads straight on from the group name.
			ImGui.SameLine(0, 0);
			// Wrapping stops short of the Remove button's room so the button stays on the same
			// line.
			ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X - remove);
			EditorText.Wrapped(order);
			ImGui.PopTextWrapPos();
			ImGui.SameLine();
			RemoveButton(guid, ends, locked);
			ImGui.PopID();
		}
		ImGui.Unindent();
		return true;
	}

	private bool DrawWrites(short guid, bool locked)
	{
		IReadOnlyList<(short Variable, short Op)> pairs = Writes(guid);
		if (pairs.Count == 0)
		{
			return false;
		}

		WriteRequest? request = _writes.Draw(
			"Sets campaign variables",
			WriteLayer.Action,
			pairs,
			Source,
			locked,
			_editor.WhyNoAddPair(guid)
		);
		// A null request means nothing was clicked this frame and no case runs.
		switch (request)
		{
			case SetWriteRequest set:
				_editor.RequestPair(guid, set.Slot, set.Variable, set.Op);
				break;
			case AddWriteRequest:
				_editor.RequestAddPair(guid);
				break;
			case RemoveWriteRequest remove:
				_editor.RequestRemovePair(guid, remove.Slot);
				break;
		}
		return true;
	}

	private bool DrawMessage(short guid, bool locked)
	{
		short slot = ActionEditing.Message(Source, guid);
		if (slot < 0)
		{
			return false;
		}

		int training = TriggerMessages.TrainingNumber(Layout);
		SquadMessages? file = _messages.For(training);
		// A slot missing from the line file still gets a label, so the combo never shows empty.
		string text = _messages.Text(training, slot) ?? NotInFile(training);

		ImGui.Spacing();
		ImGui.Text("Sends a message:");
		ImGui.Indent();
		float width = ImGui.GetContentRegionAvail().X - EditorText.ButtonRoom("Remove");
		ImGui.SetNextItemWidth(width);
		// With no line file there is nothing to pick from, so only Remove stays usable.
		ImGui.BeginDisabled(locked || file == null);
		if (EditorText.BeginCombo("##message", text))
		{
			foreach (int id in file?.Ids ?? [])
			{
				// The ##id suffix keeps entries with identical or empty text apart as ImGui IDs.
				if (ImGui.Selectable(Fit(_messages.Text(training, id) ?? "", width) + "##" + id, id == slot)
					&& id != slot)
				{
					_editor.RequestMessage(guid, (short)id);
				}
			}
			ImGui.EndCombo();
		}
		ImGui.EndDisabled();
		ImGui.SameLine();
		ImGui.BeginDisabled(locked);
		if (ImGui.SmallButton("Remove"))
		{
			// A slot of -1 is the same negative value ActionEditing.Message reports for no
			// message.
			_editor.RequestMessage(guid, -1);
		}
		ImGui.EndDisabled();
		// When Fit shortened the text for the combo, the full line is repeated underneath.
		if (Fit(text, width) != text)
		{
			EditorText.Wrapped(text);
		}
		if (file == null)
		{
			EditorText.Note($"The install has no str\\{TriggerMessages.FileName(training)}, so its lines cannot be listed.");
		}

		int posts = Posts(guid);
		// Training number 0 is handled as an ordinary mission; any other number names a training
		// mission's instructor.
		string channel = training == 0
			? "HQ sends it on the pilot and squad channel"
			: $"Training mission {training}'s instructor shows it";
		if (posts == 0)
		{
			EditorText.Emphasis(
				"Never sent: a message goes out once for each campaign variable the trigger sets, and it sets none."
			);
		}
		else
		{
			EditorText.Note(channel + ", once for each campaign variable the trigger sets: " + Times(posts) + " here.");
		}
		ImGui.Unindent();
		return true;
	}

	private void DrawAddMenu(
		short guid,
		IReadOnlyList<TriggerFollower> follows,
		bool locked
	)
	{
		ImGui.BeginDisabled(locked);
		if (ImGui.SmallButton("Add..."))
		{
			ImGui.OpenPopup("thenAdd");
		}
		ImGui.EndDisabled();

		if (!ImGui.BeginPopup("thenAdd"))
		{
			return;
		}

		if (ImGui.BeginMenu("Bring in a group"))
		{
			foreach (PlannedGroup planned in _index.Groups)
			{
				BringsInGroup follower = new(planned.Guid);
				// A follower already in the list is left out of the menu.
				if (follows.Contains(follower))
				{
					continue;
				}
				// A non-null reason disables the item, and the same reason is shown as its
				// tooltip.
				string? holding = _editor.WhyNoFollow(follower);
				// A group that already waits on a trigger shows which one, since choosing it here
				// makes it follow this trigger instead.
				string today = planned.Waiting ? " (now waits on " + TriggerNumber(planned.DeploymentAction) + ")" : "";
				if (ImGui.MenuItem(NameText.Fit(Names.Group(planned.Guid).Full + today, MenuWidth) + "##" + planned.Guid, string.Empty, false, holding == null))
				{
					_editor.RequestFollow(guid, follower);
				}
				EditorText.Tooltip(holding);
			}
			ImGui.EndMenu();
		}

		if (ImGui.BeginMenu("Move a group on from its order"))
		{
			foreach (PlannedGroup planned in _index.Groups)
			{
				short[] orders = GroupOrders.Orders(Source, planned.Guid);
				// Groups without any filled order slot have nothing to end, so they get no
				// submenu.
				if (GroupOrders.Filled(orders) == 0)
				{
					continue;
				}
				if (!ImGui.BeginMenu(NameText.Fit(Names.Group(planned.Guid).Full, MenuWidth) + "##" + planned.Guid))
				{
					continue;
				}
				for (int slot = 0; slot < orders.Length; slot++)
				{
					EndsOrder follower = new(planned.Guid, slot);
					// A slot holding -1 is empty.
					if (orders[slot] == -1 || follows.Contains(follower))
					{
						continue;
					}
					LayoutEntry<MissionOrder22>? order = _index.Layout.Entry<MissionOrder22>(orders[slot]);
					// A missing order entry gives -1, and the trigger suffix is only shown when
					// the action index finds the trigger the order ends on.
					short onto = order?.Fields.ActionRef ?? -1;
					string today = _index.Action(onto) is { } ? " (now ends on " + TriggerNumber(onto) + ")" : "";
					if (ImGui.MenuItem(OrderName(planned.Guid, slot) + today + "##" + slot))
					{
						_editor.RequestFollow(guid, follower);
					}
				}
				ImGui.EndMenu();
			}
			ImGui.EndMenu();
		}

		if (ImGui.BeginMenu("Start a countdown"))
		{
			if (ImGui.MenuItem("New countdown"))
			{
				_editor.RequestNewCountdown(guid);
			}
			foreach (LayoutEntry<ActionTimer30> timer in _index.Layout.Entries<ActionTimer30>())
			{
				StartsCountdown follower = new(timer.Guid);
				if (follows.Contains(follower))
				{
					continue;
				}
				if (ImGui.MenuItem(NameText.Fit(Names.Countdown(timer.Guid).Full, MenuWidth) + "##" + timer.Guid))
				{
					_editor.RequestFollow(guid, follower);
				}
			}
			ImGui.EndMenu();
		}

		string? why = _editor.WhyNoAddPair(guid);
		if (ImGui.MenuItem("Set a campaign variable", string.Empty, false, why == null))
		{
			_editor.RequestAddPair(guid);
		}
		EditorText.Tooltip(why);

		int trainingNumber = TriggerMessages.TrainingNumber(Layout);
		SquadMessages? file = _messages.For(trainingNumber);
		bool sends = ActionEditing.Message(Source, guid) >= 0;
		// The submenu opens only when the line file exists and the trigger sends no message yet;
		// the tooltip below explains the second case.
		if (ImGui.BeginMenu("Send a message", file != null && !sends))
		{
			float width = MenuWidth;
			foreach (int id in file?.Ids ?? [])
			{
				string text = _messages.Text(trainingNumber, id) ?? "";
				if (ImGui.MenuItem(Fit(text, width) + "##" + id))
				{
					_editor.RequestMessage(guid, (short)id);
				}
			}
			ImGui.EndMenu();
		}
		EditorText.Tooltip(sends ? "It sends one already: change it under \"Sends a message\"." : null);
		ImGui.EndPopup();
	}

	private void RemoveButton(short guid, TriggerFollower follower, bool locked, string? consequence = null)
	{
		ImGui.BeginDisabled(locked);
		if (ImGui.SmallButton("Remove"))
		{
			_editor.RequestUnfollow(guid, follower);
		}
		ImGui.EndDisabled();
		EditorText.Tooltip(consequence);
	}

	private string OrderName(short group, int slot)
	{
		// The slot must lie within the group's order array; an order guid with no layout entry is
		// labelled missing.
		short guid = GroupOrders.Orders(Source, group)[slot];
		MissionOrder22? order = _index.Layout.Entry<MissionOrder22>(guid)?.Fields;
		return MissionText.Ordinal(slot + 1) + " order (" + (order is { } ? MissionText.OrderVerb(order.Verb) : "missing") + ")";
	}

	/// <summary>The campaign variables a trigger sets, as they stand, not the untouched save.</summary>
	private IReadOnlyList<(short Variable, short Op)> Writes(short guid)
	{
		(short Variable, short Op)[] pairs = ActionEditing.CounterPairs(Source, guid);
		// Only the first FilledPairs entries are kept.
		return [.. pairs.Take(ActionEditing.FilledPairs(pairs))];
	}

	/// <summary>The number of campaign variables a trigger sets.</summary>
	private int Posts(short guid) =>
		ActionEditing.CounterPairs(Source, guid).Count(pair => pair.Counter >= 0);

	private static string NotInFile(int training) =>
		"(a line not in str\\" + TriggerMessages.FileName(training) + ")";

	/// <summary>
	/// For example, 1 gives "once", 2 gives "twice" and 3 gives "3 times".
	/// </summary>
	private static string Times(int count) => count switch
	{
		1 => "once",
		2 => "twice",
		_ => $"{count} times",
	};

	private string TriggerNumber(short guid) =>
		MissionText.NumberIn(Layout, 10, guid) is { } given ? $"trigger {given}" : "a trigger";

	private static string Fit(string text, float width) => NameText.Fit(text, width);
}
