namespace DorbeVia.Core.Data.Struct;

/// <summary>A missile guidance kind, by the id the files store; the library knows no abbreviations.</summary>
public sealed record MissileType(short Id, string? Abbrev) {
    public static MissileType GetById(int kind) => new((short)kind, null);
}

/// <summary>A weapon type, by id; the library knows no names, so GetById gives null.</summary>
public sealed record WeaponLUT(short Id, string Name) {
    public static WeaponLUT? GetById(int weapon) => null;
}
