using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>Source-truthful MSN mechanism/pilot fit facts from scanned retail missions.</summary>
public sealed class RetailMountFits
{
	private readonly Dictionary<(int Type, int Slot), Dictionary<short, Dictionary<short, int>>> _fits;
	private readonly Dictionary<int, int> _records;

	private RetailMountFits(int missions)
	{
		Missions = missions;
		_fits = new Dictionary<(int, int), Dictionary<short, Dictionary<short, int>>>();
		_records = new Dictionary<int, int>();
	}

	public int Missions { get; }

	public static RetailMountFits Scan(IReadOnlyCollection<MissionFile> missions)
	{
		var scan = new RetailMountFits(missions.Count);
		// Missions whose Mechs list is null add no records but still count toward Missions.
		var mechanisms = missions.SelectMany(mission => mission.Mechs ?? []);
		foreach (var mechanism in mechanisms)
		{
			// A negative type index leaves the record out of both Records and the fit tables.
			if (mechanism.TypeIndex < 0)
			{
				continue;
			}
			// Counted once per record, before slots are looked at, so a mechanism with no weapons
			// still counts.
			scan._records[mechanism.TypeIndex] = scan._records.GetValueOrDefault(mechanism.TypeIndex) + 1;
			for (var slot = 0; slot < mechanism.WeaponRefs.Length; slot++)
			{
				var weapon = mechanism.WeaponRefs[slot];
				// A negative weapon ref skips only that slot, so Records can exceed the fits seen
				// in any one slot.
				if (weapon < 0)
				{
					continue;
				}
				// A slot past the end of WeaponSecondary is counted under the fixed ammo value 5,
				// pooled with slots that record it explicitly.
				var ammo = slot < mechanism.WeaponSecondary.Length ? mechanism.WeaponSecondary[slot] : (short)5;
				if (!scan._fits.TryGetValue((mechanism.TypeIndex, slot), out var weapons))
				{
					scan._fits[(mechanism.TypeIndex, slot)] = weapons = [];
				}
				if (!weapons.TryGetValue(weapon, out var ammo_counts))
				{
					weapons[weapon] = ammo_counts = [];
				}
				ammo_counts[ammo] = ammo_counts.GetValueOrDefault(ammo) + 1;
			}
		}
		return scan;
	}

	public int Records(int type) => _records.GetValueOrDefault(type);
	/// <summary>
	/// Lists only slots that had at least one weapon fitted, in ascending order.
	/// </summary>
	public IReadOnlyList<int> Slots(int type) => _fits.Keys.Where(key => key.Type == type).Select(key => key.Slot).Order().ToList();
	public IReadOnlyList<short> Weapons(int type, int slot)
	{
		if (!_fits.TryGetValue((type, slot), out var weapons))
		{
			return [];
		}
		return weapons.Keys.Order().ToList();
	}

	public int Count(int type, int slot, short weapon)
	{
		if (!_fits.TryGetValue((type, slot), out var weapons) || !weapons.TryGetValue(weapon, out var ammo_counts))
		{
			return 0;
		}
		// Sums across all ammo variants: counts {3:2, 7:1} give 3.
		return ammo_counts.Values.Sum();
	}

	public short? Ammo(int type, int slot, short weapon)
	{
		if (!_fits.TryGetValue((type, slot), out var weapons) || !weapons.TryGetValue(weapon, out var ammo_counts))
		{
			return null;
		}
		// Picks the most frequent ammo, and a tie goes to the lowest ammo value: counts {3:2, 7:2,
		// 1:1} give 3.
		return ammo_counts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).First().Key;
	}

	/// <summary>
	/// Returns the scan's own inner dictionary when the fit exists, and a fresh empty one
	/// otherwise.
	/// </summary>
	public IReadOnlyDictionary<short, int> AmmoCounts(int type, int slot, short weapon)
		=> _fits.TryGetValue((type, slot), out var weapons) && weapons.TryGetValue(weapon, out var ammo_counts)
			? ammo_counts
			: new Dictionary<short, int>();
}

/// <summary>The namer referrers that gate a mission participant's deletion.</summary>
/// <param name="Objectives">Named objectives still carrying this participant.</param>
/// <param name="Actions">Named actions still carrying this participant.</param>
/// <param name="Orders">Named orders still carrying this participant.</param>
public sealed record MsnNamers(
	IReadOnlyList<MsnRecordId> Objectives,
	IReadOnlyList<MsnRecordId> Actions,
	IReadOnlyList<MsnRecordId> Orders)
{
	/// <summary>Whether any named referrer still holds the participant alive.</summary>
	public bool Any => Objectives.Count > 0 || Actions.Count > 0 || Orders.Count > 0;
}

/// <summary>The source-truthful delete gate of one squad-roster participant.</summary>
/// <param name="InSquad">Whether the participant belongs to the player squad.</param>
/// <param name="Namers">The named objectives/actions/orders that hold the participant alive.</param>
/// <param name="FiredActions">Fired actions still carrying the participant.</param>
/// <param name="MemberOf">Fired groups whose member chain carries the participant directly.</param>
/// <param name="EmptiedGroups">Groups that deleting this alone would empty out.</param>
public sealed record RosterDeleteCheck(
	bool InSquad,
	MsnNamers Namers,
	IReadOnlyList<MsnRecordId> FiredActions,
	IReadOnlyList<short> MemberOf,
	IReadOnlyList<(short Group, MsnNamers Namers)> EmptiedGroups)
{
	/// <summary>Whether some referrer keeps the participant alive: a named namer, a
	/// fired action, or a group it would otherwise empty out.</summary>
	public bool Needed => Namers.Any || FiredActions.Count > 0 || EmptiedGroups.Any(group => group.Namers.Any);

	/// <summary>Whether deleting the participant alone leaves the mission intact.</summary>
	public bool Allowed => !InSquad && !Needed;
}

/// <summary>The source-truthful delete gate of one preset squad group.</summary>
/// <param name="IsSquad">Whether the group is the player's own squad.</param>
/// <param name="Namers">The named objectives/actions/orders that hold the group alive.</param>
/// <param name="Row">The group's squad-roster row.</param>
/// <param name="Members">Each member with its own deletion check.</param>
/// <param name="Kept">The members that deleting the whole group would leave behind.</param>
public sealed record GroupDeleteCheck(
	bool IsSquad,
	MsnNamers Namers,
	int Row,
	IReadOnlyList<(short Guid, RosterDeleteCheck Check)> Members,
	IReadOnlyList<short> Kept)
{
	/// <summary>Whether deleting the whole group together leaves the mission intact.
	/// Only an unnamed enemy group whose members are neither named nor carried by a
	/// fired action can be dissolved.</summary>
	public bool Allowed
		=> !IsSquad
			&& !Namers.Any
			&& Members.All(member => !member.Check.Namers.Any && member.Check.FiredActions.Count == 0);
}
