/*
 * Immutable records describe a layout: objectives and lines carry a presence that pairs condition
 * ids and a group with picks, and a pick's shown option is its first one.
 */
using System.Collections.Generic;

using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

public sealed record LayoutPresence(
	IReadOnlyList<short> Conditions,
	short Group,
	IReadOnlyList<LayoutPick> Picks)
{
	/// <summary>
	/// A presence with an empty condition list needs no condition to hold.
	/// </summary>
	public bool Always => this.Conditions.Count is 0;
}

public sealed record LayoutPick(
	MsnRecordId User,
	short Key,
	short Table,
	IReadOnlyList<LayoutOption> Options)
{
	public LayoutOption? Shown
	{
		get
		{
			// With no options there is nothing to show, so null is returned instead of indexing an
			// empty list.
			if (this.Options.Count <= 0)
			{
				return null;
			}

			return this.Options[0];
		}
	}
}

public sealed record LayoutOption(short Range, MsnRecordId? Record);

public sealed record LayoutObjective(int Index, MissionObjective58 Fields, LayoutPresence Presence);

public sealed record LayoutCondition(
	short Guid,
	IReadOnlyList<MsnRecordId> Records,
	MissionCondition14 Fields);

public sealed record LayoutLine(
	short Id,
	IReadOnlyList<int> Records,
	string Text,
	int Supplier,
	LayoutPresence Presence,
	IReadOnlyList<LayoutTextVariation> Variations);

public sealed record LayoutTextVariation(int Record, short Condition, string Text);
