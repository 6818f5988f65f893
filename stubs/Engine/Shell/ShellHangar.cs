// Stands in for the engine's hangar rules (real work over the stand-in's own table, not the game's): what the hangar
// fits a weapon with, and the campaign variables that grant or unlock. The stand-in's hangar grants and unlocks
// nothing, so no variable is one.
namespace Brirator.Engine.Shell;

public static class ShellHangar
{
    const short NoGuidance = 5;

    /// <summary>The guidance the hangar fits a weapon with: the first kind on a launcher, none on the rest.</summary>
    public static short FitGuidance(int weapon) =>
        ShellWeaponsScreen.TakesGuidance((short)weapon) ? (short)ShellWeaponsScreen.GuidanceKinds[0] : NoGuidance;

    /// <summary>The weapon whose units the variable adds to the armory, or null.</summary>
    public static int? UnitGrantWeapon(int flag) => null;

    /// <summary>The weapon the variable unlocks and the value it unlocks it at, or null.</summary>
    public static (int Weapon, short At)? WeaponUnlock(int flag) => null;

    /// <summary>The chassis the variable unlocks and the value it unlocks it at, or null.</summary>
    public static (short Chassis, short At)? ChassisUnlock(int flag) => null;
}
