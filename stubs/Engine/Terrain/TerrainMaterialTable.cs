// Stands in for the engine's TerrainMaterialTable (real work): the ground materials listed in the install's
// DAT\TERRMAT.TXT, one a line by material number: "blockShift lowest".
using System.Text;
using Brirator.Engine.Content;

namespace Brirator.Engine.Terrain;

/// <summary>A ground material: its texture repeats every 2^BlockShift cells and it covers height steps from Lowest up.</summary>
public sealed record TerrainMaterial(int BlockShift, int Lowest);

public sealed class TerrainMaterialTable
{
    const string File = "TERRMAT.TXT";

    readonly TerrainMaterial[] _materials;

    TerrainMaterialTable(TerrainMaterial[] materials) => _materials = materials;

    public int Count => _materials.Length;

    public TerrainMaterial this[int materialIndex] => _materials[materialIndex];

    public static TerrainMaterialTable Load(GameContent content)
    {
        var bytes = content.Read("dat", File) ?? throw new FileNotFoundException($"The install has no DAT\\{File}.", File);
        return new([.. Encoding.ASCII.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var shift, var lowest]
                && int.TryParse(shift, out var s) && int.TryParse(lowest, out var l)
                ? new TerrainMaterial(s, l)
                : throw new InvalidDataException($"Not a terrain material: {line}"))]);
    }
}
