using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The preset combo and the save and delete buttons of the <c>Loadouts</c> card, with the prompts behind them.
/// </summary>
internal sealed class LoadoutPresetView
{
	private const float PromptWidth = 360;

	/// <summary>The longest name a preset may keep, in characters.</summary>
	private const uint MaxName = 48;

	private readonly MachineFitter _fitter;
	private readonly LoadoutPresets _presets;

	private Prompt _prompt = Prompt.None;
	private bool _raised;
	/// <summary>
	/// Only the row with this guid and option draws the prompt, so a single popup stays open while
	/// other rows draw their buttons.
	/// </summary>
	private (short Guid, MsnRecordId? Option) _owner;
	/// <summary>
	/// The text box's buffer, kept across frames; cleared each time Save preset is clicked.
	/// </summary>
	private string _typedName = "";
	private string _deleting = "";

	public LoadoutPresetView(MachineFitter fitter, LoadoutPresets presets)
	{
		_fitter = fitter;
		_presets = presets;
	}

	/// <summary>Whether a prompt this view put up is waiting on a choice.</summary>
	public bool IsOpen => _prompt != Prompt.None;

	/// <summary>The preset combo of a chassis: shows which saved preset the current fit is, and applies one chosen from the list.</summary>
	public void DrawChoice(short guid, int type, short[] weapons, short[] ammo, float width, MsnRecordId? option)
	{
		IReadOnlyList<LoadoutPreset> presets = _presets.For(type);
		// Presets come sorted by name, so when several match the fit, the first by name is shown.
		LoadoutPreset? matching = Matching(presets, weapons, ammo);

		ImGui.SetNextItemWidth(width);
		ImGui.BeginDisabled(presets.Count == 0);
		if (EditorText.BeginCombo("Loadout preset", presets.Count == 0 ? "(none saved)" : matching?.Name ?? "(none)"))
		{
			for (int i = 0; i < presets.Count; i++)
			{
				LoadoutPreset preset = presets[i];
				string? why = WhyNotApply(type, preset);

				ImGui.BeginDisabled(why != null);
				bool isSelected = ReferenceEquals(preset, matching);

				// Picking the preset the fit already is requests nothing.
				if (EditorText.WrappedSelectable(preset.Name, $"preset{i}", isSelected) && !isSelected)
					_fitter.RequestLoadout(guid, [.. preset.Slots.Select(slot => (slot.Slot, slot.Weapon, slot.Ammo))], option);
				ImGui.EndDisabled();

				EditorText.Tooltip(why);
			}
			ImGui.EndCombo();
		}
		ImGui.EndDisabled();
	}

	/// <summary>The <c>Save preset</c> and <c>Delete preset</c> buttons, and the prompt either of them puts up.</summary>
	/// <remarks><paramref name="disabled"/> darkens both; <c>Save preset</c> is also dark while no mount takes weapons, and <c>Delete preset</c> while the fit is no saved preset.</remarks>
	public void DrawButtons(short guid, int type, string chassisName, short[] weapons, short[] ammo, MsnRecordId? option, bool disabled)
	{
		LoadoutPreset? matching = Matching(_presets.For(type), weapons, ammo);
		List<LoadoutPresetSlot> fitted = Fitted(type, weapons, ammo);

		// Scopes the button IDs to the chassis, so rows with the same labels do not clash.
		ImGui.PushID(guid);

		ButtonRow row = new(stackalloc[] { ButtonRow.LabelWidth("Save preset"), ButtonRow.LabelWidth("Delete preset") });

		// Save needs at least one mount that takes weapons, which also keeps a preset with no
		// slots from being written.
		ImGui.BeginDisabled(disabled || fitted.Count == 0);
		if (row.Button("Save preset"))
		{
			_typedName = "";
			Show(Prompt.Name, guid, option);
		}
		ImGui.EndDisabled();

		ImGui.BeginDisabled(disabled || matching == null);
		if (row.Button("Delete preset") && matching != null)
		{
			// The name is taken now, so the prompt deletes this preset even if the fit changes
			// while it is open.
			_deleting = matching.Name;
			Show(Prompt.Delete, guid, option);
		}
		ImGui.EndDisabled();

		if (_prompt != Prompt.None && _owner == (guid, option))
			DrawPrompt(type, chassisName, fitted);

		ImGui.PopID();
	}

	/// <summary>The saved preset the current fit is, if a preset of this chassis has the same weapons and ammo on the same mounts.</summary>
	private static LoadoutPreset? Matching(IEnumerable<LoadoutPreset> presets, short[] weapons, short[] ammo) => presets.FirstOrDefault(preset =>
		preset.Slots.All(slot => slot.Slot < weapons.Length && weapons[slot.Slot] == slot.Weapon && slot.Slot < ammo.Length && ammo[slot.Slot] == slot.Ammo));

	/// <summary>The weapon and ammo the chassis is fitted with now: one entry for every mount that takes weapons.</summary>
	private List<LoadoutPresetSlot> Fitted(int type, short[] weapons, short[] ammo) => [.. _fitter.Mounts(type)
		.Where(mount => _fitter.WhyNoWeapons(type, mount) == null)
		.Select(mount => new LoadoutPresetSlot(mount, weapons[mount], ammo[mount]))];

	/// <summary>The reason a preset's loadout cannot be put onto this chassis, or <see langword="null"/> when all of it can be.</summary>
	private string? WhyNotApply(int type, LoadoutPreset preset)
	{
		IReadOnlyList<int> mounts = _fitter.Mounts(type);
		List<LoadoutPresetSlot> unfit = preset.Slots
			.Where(slot => !mounts.Contains(slot.Slot) || !_fitter.WeaponsFor(type, slot.Slot).Contains(slot.Weapon))
			.ToList();

		if (unfit.Count == 0)
			return null;

		if (HercGroups.IsCybrid(type) && !_fitter.CybridUnrestricted && unfit.All(slot => mounts.Contains(slot.Slot) && _fitter.UnrestrictedWeaponsFor(type).Contains(slot.Weapon)))
			return "Some of its weapons are offered only under the \"Unrestricted\" Cybrid Loadouts setting, in Editor Settings.";

		return "Some of its weapons are not offered on this chassis's hardpoints.";
	}

	private void DrawPrompt(int type, string chassisName, IReadOnlyList<LoadoutPresetSlot> fitted)
	{
		// Text after ### is the ImGui ID, so every prompt kind shares one popup while its title
		// changes.
		string title = (_prompt == Prompt.Delete ? "Delete preset" : "Save preset") + "###loadout-preset";
		EditorModal.Raise(title, ref _raised);
		ImGui.SetNextWindowSize(new System.Numerics.Vector2(ScaledImGui.Scaled(PromptWidth), 0));
		// Centred each time the popup appears, its own centre on the viewport's centre.
		ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new System.Numerics.Vector2(0.5f, 0.5f));

		if (!ImGui.BeginPopupModal(title, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
		{
			_raised = false;
			return;
		}

		// The prompt as it was on entry, so that a change made by its buttons closes the popup this frame.
		Prompt shown = _prompt;

		switch (shown)
		{
			case Prompt.Name:
				DrawName(type, fitted);
				break;
			case Prompt.Overwrite:
				EditorText.Wrapped($"A preset named \"{_typedName.Trim()}\" already exists for {chassisName}.");

				switch (Buttons("Overwrite"))
				{
					case true:
						// Save replaces the chassis's preset of that name, ignoring case.
						_presets.Save(type, _typedName, fitted);
						Close();
						break;
					case false:
						// Cancel goes back to the name box with the typed name kept, rather than
						// closing.
						_prompt = Prompt.Name;
						break;
				}

				break;
			case Prompt.Delete:
				EditorText.Wrapped($"Delete the preset \"{_deleting}\" for {chassisName}?");

				switch (Buttons("Delete"))
				{
					case true:
						_presets.Delete(type, _deleting);
						Close();
						break;
					case false:
						Close();
						break;
				}

				break;
		}

		// A prompt that changed or was dismissed closes its popup.
		if (_prompt != shown || !_raised)
		{
			ImGui.CloseCurrentPopup();
			_raised = false;
		}

		ImGui.EndPopup();
	}

	/// <summary>The prompt's one text box: what to call the fit, saved with <c>Enter</c> or the Save button, dismissed with the Cancel button or <c>Esc</c>.</summary>
	private void DrawName(int type, IReadOnlyList<LoadoutPresetSlot> fitted)
	{
		ImGui.AlignTextToFramePadding();
		ImGui.TextUnformatted("Name");
		ImGui.SameLine();

		// Focus is set only as the popup appears; asking every frame would keep pulling focus back
		// to the text box.
		if (ImGui.IsWindowAppearing())
			ImGui.SetKeyboardFocusHere();

		ImGui.SetNextItemWidth(-1);
		// EnterReturnsTrue makes this true only on Enter, not on each edit.
		bool entered = ImGui.InputText("##name", ref _typedName, MaxName, ImGuiInputTextFlags.EnterReturnsTrue);
		bool named = _typedName.Trim().Length > 0;

		ButtonRow row = new(stackalloc[] { ButtonRow.LabelWidth("Save"), ButtonRow.LabelWidth("Cancel") });

		ImGui.BeginDisabled(!named);
		bool saving = row.Button("Save");
		ImGui.EndDisabled();
		bool cancelled = row.Button("Cancel");

		// Enter on a blank name does nothing; Esc counts only when nothing was saved.
		if ((saving || entered) && named)
		{
			// A name already in use, matched trimmed and ignoring case, asks for confirmation
			// instead of replacing it.
			if (_presets.Find(type, _typedName) != null)
				_prompt = Prompt.Overwrite;
			else
			{
				_presets.Save(type, _typedName, fitted);
				Close();
			}
		}
		else if (cancelled || ImGui.IsKeyPressed(ImGuiKey.Escape))
			Close();
	}

	/// <summary>The action and cancel buttons of a prompt: <see langword="true"/> for the action, <see langword="false"/> for Cancel or <c>Esc</c>, <see langword="null"/> while neither.</summary>
	private static bool? Buttons(string label)
	{
		ImGui.Dummy(new System.Numerics.Vector2(0, ScaledImGui.Scaled(6)));
		ButtonRow row = new(stackalloc[] { ButtonRow.LabelWidth(label), ButtonRow.LabelWidth("Cancel") });

		bool action = row.Button(label);
		bool cancel = row.Button("Cancel");

		// The action is checked first, so it wins over Esc pressed in the same frame.
		if (action)
			return true;

		if (cancel || ImGui.IsKeyPressed(ImGuiKey.Escape))
			return false;

		return null;
	}

	private void Show(Prompt prompt, short guid, MsnRecordId? option)
	{
		_prompt = prompt;
		_owner = (guid, option);
		_raised = false;
	}

	private void Close()
	{
		_prompt = Prompt.None;
		_raised = false;
	}

	private enum Prompt
	{
		None,
		Name,
		Overwrite,
		Delete,
	}
}
