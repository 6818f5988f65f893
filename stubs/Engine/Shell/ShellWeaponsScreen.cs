// Stands in for the engine's weapons screen table (real work over the stand-in's own table, not the game's): the
// weapons it lists, a row each, and which of them take a guidance kind.
namespace Brirator.Engine.Shell;

public static class ShellWeaponsScreen
{
    /// <summary>Weapon ids, one a row: 1 to 24, the last six missile launchers.</summary>
    public static int[] RowWeapons { get; } = [.. Enumerable.Range(1, 24)];

    const int FirstLauncher = 19;

    /// <summary>The guidance kinds a launcher can be fitted with; 5 is none.</summary>
    public static IReadOnlyList<int> GuidanceKinds { get; } = [0, 1, 2, 3, 4];

    /// <summary>The weapon's row, -1 when the screen does not list it.</summary>
    public static int RowOfWeapon(short weapon) => Array.IndexOf(RowWeapons, weapon);

    public static bool TakesGuidance(short weapon) => weapon >= FirstLauncher && RowOfWeapon(weapon) >= 0;
}
