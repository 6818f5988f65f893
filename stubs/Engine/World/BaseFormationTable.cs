// Stands in for the engine's base formation table: real work, read from DAT\BASEFORM.TXT in the install.
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>Where each structure of a base stands from its leader, by formation: one formation a line,
/// "x,y,turn" for members 1, 2, ..., then optionally "| material tileSize dimension map" for the pad the
/// formation lays, map being dimension x dimension digits, 1 where the pad paints its material.</summary>
public sealed class BaseFormationTable
{
    private readonly FormationOffset[][] _formations;
    private readonly BasePadLayout?[] _pads;

    private BaseFormationTable(string[] lines)
    {
        _formations = [.. lines.Select(line => FormationOffset.Row(line.Split('|')[0]))];
        _pads = [.. lines.Select(line => line.Split('|') is [_, var pad] ? BasePadLayout.Parse(pad) : null)];
    }

    public int Count => _formations.Length;

    public static BaseFormationTable Load(GameContent content) => new(TableText.Lines(content, "BASEFORM.TXT"));

    public FormationOffset? OffsetFor(int formation, int member) => FormationOffset.Of(_formations, formation, member);

    /// <summary>The places a formation has, its leader's with them.</summary>
    public int SlotCount(short formationId) => formationId >= 0 && formationId < Count ? _formations[formationId].Length + 1 : 1;

    public BasePadLayout? LayoutFor(int formation) => formation >= 0 && formation < Count ? _pads[formation] : null;
}

/// <summary>The pad a base formation lays: the ground material it paints, the tile (world units square) it
/// fills, and which of its dimension x dimension cells it paints.</summary>
public sealed record BasePadLayout(int MaterialIndex, int TileSize, int Dimension, byte[] Map)
{
    internal static BasePadLayout Parse(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var n = TableText.Numbers(string.Join(' ', parts.Take(3)));
        if (n.Length != 3 || parts.Length != 4 || parts[3].Length != n[2] * n[2])
            throw new InvalidDataException($"Not a pad: {text}");
        return new BasePadLayout(n[0], n[1], n[2], [.. parts[3].Select(c => (byte)(c - '0'))]);
    }
}
