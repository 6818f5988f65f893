using System.Collections.Generic;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Sim;

namespace Brirator.Engine.Editor;

/// <summary>
/// One of a group's orders, for the inspector and the timeline to show and change: which slot it is in, its own guid
/// and its record.
/// </summary>
internal sealed record EditableOrder(int Slot, short Guid, MissionOrder22 Order);

/// <summary>
/// Editing a group's orders: put one in, take one out, move one along, and set its verb, its route, its subject and
/// its action. Each change is asked for during drawing, then run later and recorded in the edit history.
/// </summary>
internal sealed class OrderEditor
{
	/// <summary>
	/// The layout row where group records are looked up.
	/// </summary>
	private const int GroupRow = 16;
	private readonly MissionDocument _source;
	private readonly EditHistory _history;
	private readonly SceneSync _sync;
	/// <summary>
	/// Only one request is held at a time; a later one in the same frame replaces an earlier one.
	/// </summary>
	private System.Func<string?>? _requested;

	public OrderEditor(MissionDocument source, EditHistory history, SceneSync sync)
	{
		_source = source;
		_history = history;
		_sync = sync;
	}

	/// <summary>The mission the orders belong to.</summary>
	public MissionDocument Source => _source;

	/// <summary>Why the last orders edit failed, for the drawer to say; null otherwise.</summary>
	public string? Failure { get; private set; }

	/// <summary>What stops one group's orders being changed at all, where a group is not one of the file's.</summary>
	public string? WhyFixed(short group) => _source.Layout.Entry(GroupRow, group) != null ? null : "That group is not in the mission.";

	/// <summary>The orders a group gives, in playing order, skipping empty slots.</summary>
	public IReadOnlyList<EditableOrder> Slots(short group)
	{
		short[] orders = GroupOrders.Orders(_source, group);
		var slots = new List<EditableOrder>();
		for (int i = 0; i < orders.Length; i++)
		{
			// Slot -1 is empty. Slot keeps the raw index, so numbering can skip.
			if (orders[i] == -1)
			{
				continue;
			}

			MissionOrder22? order = _source.Layout.Entry<MissionOrder22>(orders[i])?.Fields;
			// Order guids that don't resolve to an order record are left out.
			if (order != null)
			{
				slots.Add(new EditableOrder(i, orders[i], order));
			}
		}

		return slots;
	}

	/// <summary>Whether a group's vehicles form a convoy.</summary>
	public bool IsConvoy(short group) => VehicleGroups.IsConvoy(_source, group, BaseObject.IsGroundVehicle);

	/// <summary>
	/// A missing group's reason takes precedence over any per-order check.
	/// </summary>
	public string? WhyNoAdd(short group) => WhyFixed(group) ?? GroupOrders.WhyNoAdd(_source, group);
	public string? WhyNoRemove(short group, int slot) => WhyFixed(group) ?? GroupOrders.WhyNoRemove(_source, group, slot);
	public string? WhyNoMove(short group, int slot, int to) => WhyFixed(group) ?? GroupOrders.WhyNoMove(_source, group, slot, to);
	public string? WhyNoVerb(short group, short verb) => WhyFixed(group) ?? GroupOrders.WhyNoVerb(_source, group, verb);
	public string? WhyNoRouteNone(short group, int slot) => WhyFixed(group) ?? GroupOrders.WhyNoRoute(_source, group, slot, -1);

	public void RequestAdd(short group)
	{
		// The new order is built when the request runs, so it reflects the document at that
		// moment.
		Ask(group, () => GroupOrders.Add(_source, group, GroupOrders.NewOrder(_source, group, BaseObject.IsGroundVehicle), out _));
	}

	public void RequestRemove(short group, int slot)
	{
		Ask(group, () => GroupOrders.Remove(_source, group, slot));
	}

	public void RequestMove(short group, int slot, int to)
	{
		Ask(group, () => GroupOrders.Move(_source, group, slot, to));
	}

	public void RequestVerb(short group, int slot, short verb)
	{
		Ask(group, () => GroupOrders.SetVerb(_source, group, slot, verb));
	}

	public void RequestRoute(short group, int slot, short route)
	{
		Ask(group, () => GroupOrders.SetRoute(_source, group, slot, route));
	}

	public void RequestSubject(short group, int slot, short kind, short subject)
	{
		Ask(group, () => GroupOrders.SetSubject(_source, group, slot, kind, subject));
	}

	public void RequestAction(short group, int slot, short action)
	{
		Ask(group, () => GroupOrders.SetAction(_source, group, slot, action));
	}

	/// <summary>Runs the change asked for last, if any, and keeps why it failed.</summary>
	public void RunRequest()
	{
		if (_requested is { } request)
		{
			// Cleared before running, so a request runs at most once even if it throws. Failure is
			// reset to null on success.
			_requested = null;
			Failure = request();
		}
	}

	private void Ask(short group, System.Func<MsnEdit> edit)
	{
		// The group is checked again at run time because it may have been removed since the
		// request was made.
		_requested = () => WhyFixed(group) ?? Commit(edit);
	}

	private string? Commit(System.Func<MsnEdit> edit)
	{
		MsnEdit change;
		try
		{
			change = _sync.Run(edit);
		}
		catch (System.Exception error) when (error is System.InvalidOperationException or System.ArgumentOutOfRangeException)
		{
			return error.Message;
		}

		// Only a successful change is recorded, so failed edits never enter the history.
		_history.Record(new RecordsEdit(_sync, change));
		return null;
	}
}
