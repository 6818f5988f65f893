namespace DorbeVia.Core.Data.Struct.Herc;

/// <summary>A chassis type, by id; the library knows no names, so GetById gives null.</summary>
public sealed record HercLUT(short Id, string Name) {
    public static HercLUT? GetById(short chassis) => null;
}
