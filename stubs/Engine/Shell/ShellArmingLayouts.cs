// Stands in for the engine's arming screen layouts (real work): each playable chassis' layout, read from the shell's
// DAT\ARMn.DAT (n the chassis) with DorbeVia's ArmHercTransformer; a weapon has a socket on a hardpoint where the
// layout has an image of it there.
using Brirator.Engine.Content;
using DorbeVia.Core.Data.File.Dat.Shell;
using DorbeVia.Core.Io.Transform.Shell;

namespace Brirator.Engine.Shell;

public sealed class ShellArmingLayouts
{
    const int Chassis = 9;

    readonly Dictionary<int, ArmHerc> _layouts;

    ShellArmingLayouts(Dictionary<int, ArmHerc> layouts) => _layouts = layouts;

    /// <summary>Null when the shell has no layout for any chassis.</summary>
    public static ShellArmingLayouts? Load(GameContent shell)
    {
        var layouts = new Dictionary<int, ArmHerc>();
        for (var chassis = 0; chassis < Chassis; chassis++)
            if (new ArmHercTransformer().Parse(shell.Read("dat", $"ARM{chassis}.DAT")) is { } layout)
                layouts[chassis] = layout;
        return layouts.Count > 0 ? new(layouts) : null;
    }

    public bool HasSocket(int chassis, int weapon, int mount) =>
        _layouts.TryGetValue(chassis, out var layout)
        && layout.WeaponHardpoints.TryGetValue((short)mount, out var images)
        && images.Any(image => image.Id == weapon);
}
