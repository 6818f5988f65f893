// Stands in for the engine's base type table: real work, read from DAT\BASETYPE.TXT in the install.
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>The structure and vehicle types, one a line by type number: "silhouette hulk radius flags"
/// (flags: V a vehicle, G a ground vehicle the engine drives, I can't be destroyed; "-" for none), or an
/// empty line where there is no such type.</summary>
public sealed class BaseTypeTable
{
    private readonly BaseType?[] _types;

    private BaseTypeTable(BaseType?[] types) => _types = types;

    /// <summary>The table the engine loaded last, which its objects read their types from.</summary>
    internal static BaseTypeTable? Loaded { get; private set; }

    public int Count => _types.Length;

    public BaseType? this[int type] => type >= 0 && type < _types.Length ? _types[type] : null;

    public static BaseTypeTable Load(GameContent content) => Loaded = new([.. TableText.Lines(content, "BASETYPE.TXT").Select(Row)]);

    private static BaseType? Row(string line)
    {
        if (line.Length == 0) return null;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var n = TableText.Numbers(string.Join(' ', parts.Take(3)));
        var flags = parts.Length > 3 ? parts[3] : "";
        if (n.Length != 3) throw new InvalidDataException($"Not a base type: {line}");
        return new BaseType(n[0], n[1], n[2], flags.Contains('V'), flags.Contains('G'), flags.Contains('I'));
    }
}

/// <summary>One structure or vehicle type: the string its name is under, the type it leaves as a hulk,
/// its radius in world units, and what it is.</summary>
public sealed record BaseType(int SilhouetteIndex, int HulkTypeIndex, int ShapeRadius, bool IsVehicle, bool Driven, bool Invulnerable);
