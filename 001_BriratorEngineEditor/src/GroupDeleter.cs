using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>The editor's side of deleting a group as a unit: what stands in the way of it (<see cref="BlockersOf"/>), and a deletion asked for
/// in one frame and carried out in the next (<see cref="Request"/> then <see cref="RunRequest"/>).</summary>
internal sealed class GroupDeleter
{
	private readonly MissionDocument _source;
	private readonly MissionIndex _index;
	private readonly EditHistory _history;
	private readonly SceneSync _sync;
	private readonly ObjectDeleter _objects;

	/// <summary>
	/// Only the latest request is kept. A second Request before RunRequest replaces the first.
	/// </summary>
	private short? _requested;

	public GroupDeleter(MissionDocument source, MissionIndex index, EditHistory history, SceneSync sync, ObjectDeleter objects)
	{
		_source = source;
		_index = index;
		_history = history;
		_sync = sync;
		_objects = objects;
	}

	/// <summary>Why the last requested deletion was refused, or null when it went through.</summary>
	public string? Failure { get; private set; }

	/// <summary>What stands in the way of deleting <paramref name="group"/>: the group not being found, it being the player's squad, or whatever
	/// refers to the group or to its members.</summary>
	public GroupDeleteBlockers BlockersOf(short group)
	{
		// The group must be known to both the index and the document. Missing from either counts
		// as not found.
		if (_index.Group(group) is null || _source.Layout.Entry(MsnRow.Group, group) is null)
			return GroupDeleteBlockers.Because("Not found.");

		GroupDeleteCheck check = RosterDeletion.CheckGroup(_source, group);

		if (check.IsSquad)
			return GroupDeleteBlockers.Because("it is the player's squad, which every mission has.");

		return new GroupDeleteBlockers(null,
			_objects.Resolve(_source, check.Namers),
			check.Members
				.Where(member => member.Check.Namers.Any || member.Check.FiredActions.Count > 0)
				.Select(member => (new ObjectKey(check.Row, member.Guid), _objects.Resolve(_source, member.Check.Namers), (IReadOnlyList<short>)member.Check.FiredActions
					.Select(action => _source.RecordAt(action)?.GUID ?? -1)
					.Where(guid => guid != -1)
					.Distinct().ToList()))
				.ToList(),
			check.Members.Select(member => new ObjectKey(check.Row, member.Guid)).ToList(),
			check.Kept.Select(member => new ObjectKey(check.Row, member)).ToList());
	}

	/// <summary>Asks for <paramref name="group"/> to be deleted, done by <see cref="RunRequest"/>.</summary>
	public void Request(short group) => _requested = group;

	/// <summary>Carries out the deletion that was asked for, if any, and keeps why it failed in <see cref="Failure"/>.</summary>
	public void RunRequest()
	{
		if (_requested is not short group)
			return;

		// Cleared before deleting, so a refused or failed deletion is not tried again on the next
		// run.
		_requested = null;
		Failure = Delete(group);
	}

	private string? Delete(short group)
	{
		// Checked again at run time rather than at Request, so the answer follows the document as
		// it stands when the deletion happens.
		GroupDeleteBlockers blockers = BlockersOf(group);

		if (!blockers.None)
			return blockers.Fixed ?? "the mission references or needs it or a member; its Properties view says what.";

		MissionDocument source = _source;
		MsnEdit edit;

		try
		{
			// A refusal thrown by the deletion becomes the failure message, and nothing goes into
			// the history.
			edit = _sync.Run(() => RosterDeletion.DeleteGroup(source, group));
		}
		catch (InvalidOperationException ex) { return ex.Message; }

		_history.Record(new RecordsEdit(_sync, edit));
		return null;
	}
}
