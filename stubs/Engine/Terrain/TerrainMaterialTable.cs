// Stands in for the engine's TerrainMaterialTable (real work): the ground materials the install's dat/TERRMAT.DAT lists,
// each two little-endian shorts: its block shift and the lowest height step it covers.
using Brirator.Engine.Content;

namespace Brirator.Engine.Terrain;

/// <summary>A ground material: its texture repeats every 2^BlockShift cells and it covers heights from Lowest up.</summary>
public sealed record TerrainMaterial(int BlockShift, int Lowest);

public sealed class TerrainMaterialTable
{
    public const string Folder = "dat", File = "TERRMAT.DAT";

    readonly TerrainMaterial[] _materials;

    TerrainMaterialTable(TerrainMaterial[] materials) => _materials = materials;

    public int Count => _materials.Length;

    public TerrainMaterial this[int materialIndex] => _materials[materialIndex];

    public static TerrainMaterialTable Load(GameContent content)
    {
        var bytes = content.Read(Folder, File) ?? throw new FileNotFoundException($"The install has no {Folder}/{File}.");
        if (bytes.Length < 4) throw new InvalidDataException($"{File} lists no material.");
        return new([.. Enumerable.Range(0, bytes.Length / 4).Select(i =>
            new TerrainMaterial(BitConverter.ToInt16(bytes, i * 4), BitConverter.ToInt16(bytes, i * 4 + 2)))]);
    }
}
