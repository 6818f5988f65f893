// Stands in for the engine's training launch (real work): the stock HERC a practice launch gives each chassis, read
// from the shell's DAT\INITn.DAT (n the chassis) with DorbeVia's InitHercTransformer.
using Brirator.Engine.Content;
using DorbeVia.Core.Data.Struct.Vshell.Hercs;
using DorbeVia.Core.Io.Transform.Shell;

namespace Brirator.Engine.Shell;

/// <summary>What a stock HERC carries on a mount: the guidance kind of its weapon.</summary>
public sealed record StockMount(short Guidance);

/// <summary>A chassis' stock HERC, by mount.</summary>
public sealed class StockHerc(ShellHercData herc)
{
    /// <summary>The weapon on a mount, -1 for none.</summary>
    public short WeaponAt(int mount) => herc.Hardpoints.TryGetValue((short)mount, out var entry) ? entry.WeaponId : (short)-1;

    public StockMount? Mount(int mount) =>
        herc.Hardpoints.TryGetValue((short)mount, out var entry) && entry.Guidance is { } guidance ? new(guidance.Id) : null;
}

public static class ShellTrainingLaunch
{
    /// <summary>Null when the shell has no stock HERC for the chassis.</summary>
    public static StockHerc? StockFit(GameContent shell, int chassis) =>
        new InitHercTransformer().Parse(shell.Read("dat", $"INIT{chassis}.DAT")) is { Data: { } herc } ? new StockHerc(herc) : null;
}
