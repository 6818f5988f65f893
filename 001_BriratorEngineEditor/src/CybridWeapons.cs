using Brirator.Engine.Content;
using Brirator.Engine.Shell;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Dbsim;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Dbsim;

namespace Brirator.Engine.Editor;

/// <summary>
/// The weapons a unit type's slots may be given, taken from the campaign's own missions and the
/// chassis' hardpoint files. See <see cref="RetailMountFits"/>.
/// </summary>
internal sealed class CybridWeapons
{
    private const string HardpointFolder = "gl";
    private const string HardpointExtension = ".GL";
    private const string Pitbull = "PITBULL";
    /// <summary>
    /// The Pitbull's own weapons. They are left out of every other type's unrestricted offer and
    /// are the only ones offered to the Pitbull, besides weapon 0.
    /// </summary>
    private static readonly short[] PitbullWeapons = [19, 20, 21];

    private readonly GameContent _simulator;
    private readonly ArchivedMissions _missions;
    private readonly EditorSettings? _settings;
    private UnitTypeNames? _names;
    private RetailMountFits? _fits;
    private bool _scanned;
    /// <summary>
    /// Types with no name or no hardpoint file are cached as an empty list, so their file is never
    /// looked up again.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<int>> _hardPoints = new();

    /// <summary>
    /// Whether the settings offer every weapon the weapons screen has rather than only the ones
    /// missions fitted.
    /// </summary>
    public bool Unrestricted => _settings?.CybridLoadouts == CybridLoadouts.Unrestricted;

    public CybridWeapons(GameContent simulator, ArchivedMissions missions, EditorSettings? settings = null)
    {
        _simulator = simulator;
        _missions = missions;
        _settings = settings;
    }

    /// <summary>Whether any mission in the game carries a loadout panel at all.</summary>
    public bool HasMissions => Fits() is not null;

    /// <summary>Every mounted slot of a unit type, in ascending order.</summary>
    public IReadOnlyList<int> Hardpoints(int type)
    {
        if (_hardPoints.TryGetValue(type, out var cached))
        {
            return cached;
        }

        _names ??= UnitTypeNames.LoadMechs(_simulator);
        var pilot = _names[type];
        var layout = pilot is null ? null : _simulator.Read(HardpointFolder, $"{pilot}{HardpointExtension}") is { } bytes
            ? new GunLayoutTransformer().Parse(bytes)
            : null;
        // Several hardpoints can share a slot. For example, hardpoint slots 2, 0, 2 give [0, 2].
        var slots = layout?.Hardpoints?.Select(hardpoint => hardpoint.LoadoutSlot).Distinct().Order().ToList();
        _hardPoints[type] = cached = slots ?? [];
        return cached;
    }

    /// <summary>The weapons a mission has put on a slot of a unit type, in weapons screen order.</summary>
    public IReadOnlyList<short> WeaponsFor(int type, int slot)
        => Fits()?.Weapons(type, slot).OrderBy(WeaponsScreenOrder).ToList() ?? [];

    /// <summary>
    /// Where a weapon sorts: its row on the weapons screen, weapons not on it after those, and weapon 0 last.
    /// </summary>
    private static int WeaponsScreenOrder(short weapon)
    {
        var row = ShellWeaponsScreen.RowOfWeapon(weapon);
        // Weapon 0 is tested before its row. For example, a weapon on row 3 gives 3; with 20 row
        // weapons, weapon 7 off the screen gives 27; weapon 0 gives int.MaxValue.
        return weapon == 0 ? int.MaxValue : row < 0 ? ShellWeaponsScreen.RowWeapons.Length + weapon : row;
    }

    /// <summary>
    /// What a slot's combo is offered: the weapons missions fitted it with, or when unrestricted
    /// every weapon the weapons screen has.
    /// </summary>
    public IReadOnlyList<short> Offered(int type, int slot) => Unrestricted ? UnrestrictedOffer(type) : WeaponsFor(type, slot);

    /// <summary>
    /// Every weapon the weapons screen has bar the Pitbull's own; the Pitbull is offered only its own
    /// weapons and weapon 0.
    /// </summary>
    public IReadOnlyList<short> UnrestrictedOffer(int type)
    {
        _names ??= UnitTypeNames.LoadMechs(_simulator);
        if (_names[type] != Pitbull)
        {
            return ShellWeaponsScreen.RowWeapons.Select(weapon => (short)weapon).Where(weapon => !PitbullWeapons.Contains(weapon)).ToList();
        }

        // The Pitbull's weapons come first, then weapon 0.
        List<short> weapons = [.. PitbullWeapons, 0];
        return weapons;
    }

    /// <summary>The ammo choice the game fits a weapon with on that slot, or 5 where no mission has fitted it.</summary>
    public short AmmoFor(int type, int slot, short weapon) => Fits()?.Ammo(type, slot, weapon) ?? (short)5;

    private RetailMountFits? Fits()
    {
        if (_scanned)
        {
            return _fits;
        }

        // Set before scanning, so a game with no missions is remembered as null and not scanned
        // again on every call.
        _scanned = true;
        var files = _missions.All.Select(mission => mission.Mission).ToList();
        // With no missions HasMissions is false, WeaponsFor returns an empty list and AmmoFor
        // returns 5.
        _fits = files.Count > 0 ? RetailMountFits.Scan(files) : null;
        return _fits;
    }
}
