// Stands in for the engine's bay (real work over the stand-in's own table, not the game's): the machine the bay
// delivers for each chassis.
namespace Brirator.Engine.Shell;

/// <summary>A delivered machine: how many weapon mounts it carries, -1 for a chassis the bay has none of.</summary>
public sealed record BayMachine(int MountCapacity);

public static class ShellBayMachine
{
    static readonly int[] Capacities = [4, 5, 5, 6, 6, 7, 8, 9, 10];

    public static BayMachine Delivered(int chassis) =>
        new(chassis >= 0 && chassis < Capacities.Length ? Capacities[chassis] : -1);
}
