// Stands in for the engine's Herc and flyer type tables: real work, read from DAT\HERCTYPE.TXT and
// DAT\FLYRTYPE.TXT in the install (one type a line, by number: "radius rideHeight flags", flags F for one
// that flies; an empty line where there is no such type).
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>A Herc or flyer type: its radius, and how high it rides over the ground (world units).</summary>
public sealed record MechType(int ShapeRadius, int RideHeight, bool IsFlyer)
{
    internal static MechType?[] LoadMechs(GameContent content) => Load(content, "HERCTYPE.TXT");

    internal static MechType?[] LoadFlyers(GameContent content) => Load(content, "FLYRTYPE.TXT");

    private static MechType?[] Load(GameContent content, string name) => [.. TableText.Lines(content, name).Select(line =>
    {
        if (line.Length == 0) return null;
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var n = TableText.Numbers(string.Join(' ', parts.Take(2)));
        return n.Length == 2 ? new MechType(n[0], n[1], parts.Length > 2 && parts[2].Contains('F'))
            : throw new InvalidDataException($"Not a {name} type: {line}");
    })];
}
