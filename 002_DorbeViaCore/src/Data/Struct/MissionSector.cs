namespace DorbeVia.Core.Data.Struct;

/// <summary>A sector of the career, by id; two sectors with the same id are equal.</summary>
public sealed record MissionSector(short Id) {
    public static MissionSector GetById(short sectorId) => new(sectorId);
}
