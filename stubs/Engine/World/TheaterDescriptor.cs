// Stands in for the engine's theater descriptors: real work, read from DAT\THEATERS.TXT in the install
// (one theater a line, by number: the name of its terrain bank).
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>A theater: the terrain bank its ground is drawn with.</summary>
public sealed record TheaterDescriptor(int Theater, string TerrainBankName)
{
    public static TheaterDescriptor Load(GameContent simulator, int theater) =>
        TableText.Lines(simulator, "THEATERS.TXT") is var lines && theater >= 0 && theater < lines.Length && lines[theater].Length > 0
            ? new TheaterDescriptor(theater, lines[theater])
            : throw new InvalidDataException($"The install describes no theater {theater}.");
}
