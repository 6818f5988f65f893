// Stands in for the engine's unit type name tables: real work, read from DAT\HERCS.NAM and DAT\FLYERS.NAM
// in the install (NUL-terminated names, by type number, as DorbeVia's NameListTransformer reads them).
using Brirator.Engine.Content;
using DorbeVia.Core.Data.File;
using DorbeVia.Core.Io.Transform.Common;

namespace Brirator.Engine.World;

/// <summary>The names of the Herc or flyer types, by type number; null past the end.</summary>
public sealed class UnitTypeNames
{
    private readonly NameList _names;

    private UnitTypeNames(NameList names) => _names = names;

    public int Count => _names.Names.Length;

    public string? this[int type] => _names[type];

    public static UnitTypeNames LoadMechs(GameContent content) => Load(content, "HERCS.NAM");

    public static UnitTypeNames LoadFlyers(GameContent content) => Load(content, "FLYERS.NAM");

    private static UnitTypeNames Load(GameContent content, string name) =>
        new(new NameListTransformer().Parse(content.Read("dat", name) ?? throw new FileNotFoundException($"The install has no DAT\\{name}.", name)));
}
