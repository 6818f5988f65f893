using Brirator.Engine.Platform;
using Brirator.Engine.Shell;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Data.Struct;
using DorbeVia.Core.Data.Struct.Herc;
using DorbeVia.Core.Io.Transform.Common;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// One machine's chassis and weapons, as the menu-mission and new-mission dialogues show
/// them (6559). Who carries no weapons is the defaults Edit panel's decision; how a choice
/// is recorded is the caller's.
/// </summary>
internal sealed class MachineFitView
{
    private const float WeaponWidth = 150f;
    private const float GuidanceWidth = 70f;
    private const short DefaultGuidance = 5;

    private readonly MachineFitter _fitter;
    private readonly LoadoutPresetView _presets;

    public MachineFitView(MachineFitter fitter, LoadoutPresetView presets)
    {
        _fitter = fitter;
        _presets = presets;
    }

    /// <summary>
    /// Whether a cybrid's options are every one of the game's and not only the retail
    /// missions' (ADR-0020).
    /// </summary>
    private bool Unrestricted => _fitter.CybridUnrestricted;

    /// <summary>
    /// Draws the machine's chassis, presets and hardpoints, reporting any change through
    /// whatever the caller recorded it into.
    /// </summary>
    /// <param name="guid">Identifies the machine's row in the layout.</param>
    /// <param name="chassis">The chassis the machine may be (defaults.txt's list).</param>
    /// <param name="name">A chassis type id's name.</param>
    /// <param name="note">What fills an open mission, where the machine's form is decided at
    /// play (defaults.txt's OPEN).</param>
    /// <param name="option">The mission's option record, where it has one (new-mission).</param>
    public void Draw(short guid, IEnumerable<int> chassis, Func<int, string> name, string note,
        MsnRecordId? option = null)
    {
        (int ChassisType, short[] Weapons, short[] Guidance)? fit = _fitter.Fit(guid, option);
        // Returning here, before PushID and BeginDisabled, leaves ImGui's ID and disabled stacks
        // balanced.
        if (fit is not { } value)
        {
            return;
        }
        string? whyFixed = _fitter.WhyFixed(guid);

        int ship = value.ChassisType;
        // Scopes the fixed labels such as "Chassis" to this machine, so several machines on one
        // screen keep separate widget state.
        ImGui.PushID(guid);

        ImGui.BeginDisabled(whyFixed is not null);

        ImGui.SetNextItemWidth(ScaledImGui.Scaled(WeaponWidth));
        if (EditorText.BeginCombo("Chassis", name(ship)))
        {
            foreach (int type in chassis)
            {
                // Picking the chassis already shown requests nothing.
                if (ImGui.Selectable(name(type), type == ship) && type != ship)
                {
                    _fitter.RequestChassis(guid, type, option);
                }
            }

            ImGui.EndCombo();
        }

        _presets.DrawChoice(guid, ship, value.Weapons, value.Guidance,
            ScaledImGui.Scaled(WeaponWidth), option);

        EditorText.Note(note);

        IReadOnlyList<int> hardpoints = _fitter.Mounts(ship);
        bool cybrid = HercGroups.IsCybrid(ship);
        // A cybrid with no hardpoints gets this note even when unrestricted, because no hardpoint
        // row is drawn to explain it.
        if (cybrid && (hardpoints.Count == 0 || !Unrestricted))
        {
            // Why only the ones that have their own weapon shows in each hardpoint (6550), so
            // the reason is stated once here instead.
            EditorText.Note(hardpoints.Count == 0
                ? "It has no hardpoints, so it carries no weapon."
                : "Each hardpoint offers only weapons used on that hardpoint in vanilla.");
        }

        var fixedMounts = new List<(int Index, string Reason)>();
        foreach (int mount in hardpoints)
        {
            // A hardpoint past the end of the weapons array reads as -1, which WeaponName shows as
            // "(empty)", like any id of zero or below.
            short weapon = mount < value.Weapons.Length ? value.Weapons[mount] : (short)-1;
            // A hardpoint past the end of the guidance array reads as DefaultGuidance, which
            // GuidanceName shows as "Default".
            short kind = mount < value.Guidance.Length
                ? value.Guidance[mount]
                : DefaultGuidance;

            string? why = _fitter.WhyNoWeapons(ship, mount);
            if (why is not null)
            {
                fixedMounts.Add((mount, why));
            }

            DrawMount(guid, ship, mount, weapon, kind, why is not null, cybrid, option);
        }

        // Ends before the notes so every reason below draws enabled and readable.
        ImGui.EndDisabled();
        ImGui.PopID();

        // When every hardpoint is fixed for the same reason, one note replaces a line per
        // hardpoint. The count check keeps fixedMounts[0] from being read on an empty list.
        if (fixedMounts.Count > 0 && fixedMounts.Count == hardpoints.Count
            && fixedMounts.All(item => item.Reason == fixedMounts[0].Reason))
        {
            EditorText.Note(fixedMounts[0].Reason);
        }
        else
        {
            foreach ((int Index, string Reason) in fixedMounts)
            {
                EditorText.Note($"{Hardpoint(Index)}: {Reason}");
            }
        }

        _presets.DrawButtons(guid, ship, name(ship), value.Weapons, value.Guidance, option,
            whyFixed is not null);

        EditorText.Reason(whyFixed);
    }

    /// <summary>
    /// A chassis type's name, the way retail names it where it has none of its own (6558).
    /// </summary>
    public static string ChassisName(int chassis) =>
        HercLUT.GetById((short)chassis)?.Name ?? $"type {chassis}";

    private void DrawMount(short guid, int chassis, int mount, short weapon, short guidance,
        bool fixedWeapon, bool cybrid, MsnRecordId? option)
    {
        ImGui.PushID(mount);

        ImGui.AlignTextToFramePadding();
        ImGui.Text(Hardpoint(mount) + ":");
        ImGui.SameLine();

        ImGui.SetNextItemWidth(ScaledImGui.Scaled(WeaponWidth));
        List<int> choices = _fitter.WeaponsFor(chassis, mount).ToList();
        // A cybrid's current weapon that is missing from the choices still needs an entry, so it
        // is added above them as a selected item.
        bool notOffered = cybrid && !fixedWeapon && !choices.Contains(weapon);
        string unrestricted = Unrestricted ? " (not offered here)" : " (not from a retail mission)";
        string label = notOffered ? WeaponName(weapon) + unrestricted : WeaponName(weapon);
        // All is true on an empty list, so a hardpoint with no choices is disabled, the same as
        // one whose only choice is the current weapon.
        bool onlyOne = !notOffered && choices.All(choice => choice == weapon);

        ImGui.BeginDisabled(fixedWeapon || onlyOne);
        // EndCombo is called only when BeginCombo returned true, as ImGui requires.
        if (EditorText.BeginCombo("##weapon", label))
        {
            if (notOffered)
            {
                ImGui.Selectable(label, selected: true);
            }

            foreach (int choice in choices)
            {
                if (ImGui.Selectable(WeaponName(choice), choice == weapon) && choice != weapon)
                {
                    _fitter.RequestWeapon(guid, mount, choice, option);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();

        if (ShellWeaponsScreen.TakesGuidance(weapon))
        {
            ImGui.SameLine();
            ImGui.SetNextItemWidth(ScaledImGui.Scaled(GuidanceWidth));
            if (EditorText.BeginCombo("##guidance", GuidanceName(guidance)))
            {
                foreach (int kind in ShellWeaponsScreen.GuidanceKinds)
                {
                    if (ImGui.Selectable(GuidanceName(kind), kind == guidance) && kind != guidance)
                    {
                        _fitter.RequestGuidance(guid, mount, kind, option);
                    }
                }

                ImGui.EndCombo();
            }
        }

        ImGui.PopID();
    }

    /// <summary>
    /// Mounts count from zero and are shown from one, so mount 0 reads "Hardpoint 1".
    /// </summary>
    private static string Hardpoint(int mount) => $"Hardpoint {mount + 1}";

    /// <summary>
    /// A weapon record's name, or the id when the record is not there (6558).
    /// </summary>
    private static string WeaponName(int weapon) =>
        weapon <= 0 ? "(empty)" : WeaponLUT.GetById(weapon)?.Name ?? $"weapon {weapon}";

    /// <summary>
    /// A guidance kind's abbreviation (6558).
    /// </summary>
    private static string GuidanceName(int kind) =>
        kind == DefaultGuidance ? "Default" : MissileType.GetById(kind)?.Abbrev ?? $"kind {kind}";
}
