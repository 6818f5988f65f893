using System.Text.Json;
using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>
/// The loadouts saved by hand, per chassis, under names the user chose. They are offered for the chassis they were made for and apply like any other paste.
/// </summary>
/// <remarks>
/// A preset is a list of mount to weapon and mount to ammo pairs for one chassis, stored in a file of its own.
/// </remarks>
internal sealed class LoadoutPresets
{
	private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

	/// <summary>
	/// Null only for the set made by the public constructor; Write then keeps every change in
	/// memory.
	/// </summary>
	private readonly string? _path;
	private readonly List<LoadoutPreset> _presets;

	/// <summary>An empty set of presets that is never written to disk.</summary>
	public LoadoutPresets() : this(null, [])
	{
	}

	private LoadoutPresets(string? path, List<LoadoutPreset> presets)
	{
		_path = path;
		_presets = presets;
	}

	/// <summary>The path these are stored at: <c>loadout-presets.json</c> under the platform config directory.</summary>
	public static string FilePath => UserConfig.PathOf("loadout-presets.json");

	/// <summary>Reads the stored presets. A missing file is a first run rather than a fault; one that cannot be read leaves the editor running with none.</summary>
	public static LoadoutPresets Load()
	{
		string path = FilePath;

		// A missing file still gives a set that keeps the path, so the first Save creates the
		// file.
		if (!File.Exists(path))
			return new LoadoutPresets(path, []);

		// Only I/O, access and JSON failures are caught below; any other exception still leaves
		// Load.
		try
		{
			// A file holding JSON null, or with no Presets property, reads as no presets rather
			// than as an error.
			PresetFile? read = JsonSerializer.Deserialize<PresetFile>(File.ReadAllText(path), SerializerOptions);
			return new LoadoutPresets(path, Valid(read?.Presets ?? [], path));
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
		{
			Console.Error.WriteLine($"Could not read {path} ({ex.Message}); no loadout presets loaded.");
			// The path is kept, so the next Save writes over the unreadable file with only the
			// presets saved since.
			return new LoadoutPresets(path, []);
		}
	}

	/// <summary>The presets kept for a chassis, by name.</summary>
	public IReadOnlyList<LoadoutPreset> For(int chassis) => [.. _presets
		.Where(preset => preset.Chassis == chassis)
		.OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)];

	/// <summary>The preset of a chassis with this name, ignoring case; padding is not a name.</summary>
	public LoadoutPreset? Find(int chassis, string name)
	{
		// Save stores names trimmed, so " Scout " finds "scout".
		string trimmed = name.Trim();
		return _presets.FirstOrDefault(preset => preset.Chassis == chassis && SameName(preset.Name, trimmed));
	}

	/// <summary>Stores a preset for a chassis under this name, replacing one the chassis already has under it and writing the file before returning.</summary>
	public void Save(int chassis, string name, IReadOnlyList<LoadoutPresetSlot> slots)
	{
		string trimmed = name.Trim();

		if (trimmed.Length == 0)
			throw new ArgumentException("A preset needs a name.", nameof(name));

		// Removing first keeps at most one preset per chassis and name, ignoring case; saving
		// "scout" over "Scout" leaves the new casing.
		_presets.RemoveAll(preset => preset.Chassis == chassis && SameName(preset.Name, trimmed));
		// The slots are copied, so later changes to the caller's list do not reach the stored
		// preset.
		_presets.Add(new LoadoutPreset(chassis, trimmed, [.. slots]));
		Write();
	}

	/// <summary>Drops the chassis's preset of this name, if it has one, writing the file only when something was dropped.</summary>
	public void Delete(int chassis, string name)
	{
		string trimmed = name.Trim();

		if (_presets.RemoveAll(preset => preset.Chassis == chassis && SameName(preset.Name, trimmed)) > 0)
			Write();
	}

	/// <summary>Whether two names are the same, ignoring case.</summary>
	private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	private void Write()
	{
		if (_path is null)
			return;

		string json = JsonSerializer.Serialize(new PresetFile { Presets = [.. _presets] }, SerializerOptions);
		UserConfig.Write(_path, json);
	}

	/// <summary>The presets a file lists that are worth offering: a name, at least one slot, every slot a weapon-bank index in range and none twice, and a name its chassis has not already used.</summary>
	private static List<LoadoutPreset> Valid(IEnumerable<LoadoutPreset> read, string path)
	{
		List<LoadoutPreset> valid = [];
		int dropped = 0;

		foreach (LoadoutPreset preset in read)
		{
			// A null entry in the file's array, or one without a name, reaches this point and is
			// dropped below.
			string name = preset?.Name?.Trim() ?? "";
			IReadOnlyList<LoadoutPresetSlot>? slots = preset?.Slots;

			// Mounts must lie in 0 to 9 and not repeat: mounts 0, 2, 2 give two distinct of three,
			// so the preset is dropped. Of two names in one chassis that differ only by case, the
			// first in the file is kept.
			if (preset == null || name.Length == 0 || slots == null || slots.Count == 0 || slots.Any(slot => slot.Slot is < 0 or >= 10)
				|| slots.Select(slot => slot.Slot).Distinct().Count() != slots.Count || valid.Any(other => other.Chassis == preset.Chassis && SameName(other.Name, name)))
			{
				dropped++;
				continue;
			}

			// The name is kept trimmed, as Find and Save compare it.
			valid.Add(preset with { Name = name });
		}

		if (dropped > 0)
			Console.Error.WriteLine($"Left out {dropped} loadout preset{(dropped == 1 ? "" : "s")} of {path} with no name, no " +
				$"usable slots or a name its chassis already has.");

		return valid;
	}

	/// <summary>The loadout preset file as it sits on disk.</summary>
	private sealed class PresetFile { public List<LoadoutPreset>? Presets { get; set; } }
}

/// <summary>One chassis's loadout by hand, under a name the user chose.</summary>
/// <param name="Chassis">The type id of the chassis the loadout was built for.</param>
/// <param name="Name">What the loadout is called for that chassis.</param>
/// <param name="Slots">Its weapons and their ammo, one entry per mount.</param>
internal sealed record LoadoutPreset(int Chassis, string Name, IReadOnlyList<LoadoutPresetSlot> Slots);

/// <summary>One mount's share of a preset: the mount, and the weapon and ammo kept on it.</summary>
/// <param name="Slot">The zero-based weapon-bank index of the hardpoint.</param>
/// <param name="Weapon">The weapon type chosen for the mount.</param>
/// <param name="Ammo">The ammo type chosen for the mount.</param>
internal readonly record struct LoadoutPresetSlot(int Slot, short Weapon, short Ammo);
