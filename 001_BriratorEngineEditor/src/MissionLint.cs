using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Scene;
using Brirator.Engine.World;
namespace Brirator.Engine.Editor;
/// <summary>
/// Why a mission will not run as authored - <see cref="DorbeVia.Core.Data.File.Msn.MissionCheck.Run"/>'s
/// findings, carried with the thing in the mission each one names, for the lint window to list and reach.
/// A finding with no <see cref="EditorFinding.Target"/> names nothing the editor can select.
/// </summary>
internal sealed class MissionLint
{
	// The verifier's row numbers for the records its findings name.
	private const int ConditionRow = 1;
	private const int RouteRow = 8;
	private const int AreaRow = 9;
	private const int ActionRow = 10;
	private const int TimerRow = 11;
	private const int MechRow = 12;
	private const int BaseRow = 14;
	private const int OrderRow = 15;
	private const int GroupRow = 16;
	private const int ObjectiveRow = 17;
	public MissionLint(MissionDocument source, MissionIndex index, RosterTypeNames types)
		=> Findings = MissionCheck
			.Run(source.Layout, source.Mission, types.IsInvulnerable)
			// One report per defect; for the byte-length kind the value does not tell two reports apart.
			.DistinctBy(finding => (finding.Kind, finding.Row, finding.Key, finding.RefersTo, finding.InSomeVersions, finding.Kind == MissionCheckKind.WrongRecordByteLength ? 0 : finding.Value))
			.Select(finding => new EditorFinding(finding, TargetOf(finding, index)))
			.ToList();
	public IReadOnlyList<EditorFinding> Findings
	{
		get;
	}
	private static EditorSelection? TargetOf(MissionCheckFinding finding, MissionIndex index)
	{
		// Only the group-style selections use this truncated key. Objectives keep the full Key.
		short guid = (short)finding.Key;
		switch (finding.Row)
		{
			// Object rows select only a placed object. A key of -1 or an unplaced object falls to
			// the default and gives no target.
			case >= MechRow and <= BaseRow when finding.Key != -1 && index.ObjectOf(new ObjectKey(finding.Row, guid)) is not null:
				return new ObjectSelection(finding.Row, guid);
			// An order is reached through the first group whose roadmap runs it. An order no group
			// runs gives no target.
			case OrderRow when index.Groups.FirstOrDefault(group => group.Orders.Contains(guid)) is { } planned:
				return new GroupSelection(planned.Guid);
			case GroupRow:
				return new GroupSelection(guid);
			case ObjectiveRow:
				return new ObjectiveSelection(finding.Key);
			case ConditionRow:
				return new ConditionSelection(guid);
			case RouteRow:
				return new RouteSelection(guid, -1);
			// Unlike the other rows, an area key of -1 gives no target rather than a selection of
			// -1.
			case AreaRow when finding.Key != -1:
				return new AreaSelection(guid);
			case ActionRow:
				return new ActionSelection(guid);
			case TimerRow:
				return new TimerSelection(guid);
			default:
				return null;
		}
	}
}
/// <summary>
/// The search's name for a record object - the record's own name, separate from <see cref="Number"/>.
/// <see cref="Full"/> is the name and the number together, so a search for either finds the record.
/// </summary>
internal readonly record struct RecordName(string Text, string? Number = null)
{
	/// <summary>
	/// For example, Text "Depot" and Number "7" give "Depot 7". With no number, Full is just the
	/// text.
	/// </summary>
	public string Full => Number is null ? Text : Text + " " + Number;
	public override string ToString() => Full;
}
