namespace Brirator.Engine.Editor;

/// <summary>What stands in the way of deleting a group: a reason that rules out the whole operation, what refers to the group itself, and each
/// member's objections, together with which members go with the group and which are kept.</summary>
internal sealed record GroupDeleteBlockers(string? Fixed, DeleteNamers Group, IReadOnlyList<(ObjectKey Key, DeleteNamers Namers, IReadOnlyList<short> Actions)> Members, IReadOnlyList<ObjectKey> Going, IReadOnlyList<ObjectKey> Kept)
{
	/// <summary>A reason that rules out the whole operation, such as the group being the player's squad.</summary>
	public string? Fixed { get; init; } = Fixed;

	/// <summary>What refers to the group itself.</summary>
	public DeleteNamers Group { get; init; } = Group;

	/// <summary>Every member that has objections or actions that deleting it would fire, with what refers to it and the GUIDs of those
	/// actions.</summary>
	public IReadOnlyList<(ObjectKey Key, DeleteNamers Namers, IReadOnlyList<short> Actions)> Members { get; init; } = Members;

	/// <summary>Every member that goes with the group.</summary>
	public IReadOnlyList<ObjectKey> Going { get; init; } = Going;

	/// <summary>Every member the deletion keeps.</summary>
	public IReadOnlyList<ObjectKey> Kept { get; init; } = Kept;

	/// <summary>Whether nothing at all said "no".</summary>
	public bool None => Fixed is null && !Group.Any && Members.Count == 0;

	/// <summary>Blockers made of a single reason that rules out the whole operation.</summary>
	public static GroupDeleteBlockers Because(string reason) => new(reason, DeleteNamers.None, Array.Empty<(ObjectKey, DeleteNamers, IReadOnlyList<short>)>(), Array.Empty<ObjectKey>(), Array.Empty<ObjectKey>());
}
