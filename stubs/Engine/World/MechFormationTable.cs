// Stands in for the engine's Herc formation table: real work, read from DAT\HERCFORM.TXT in the install.
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>Where each Herc of a group stands from its leader, by formation: one formation a line, the
/// offsets "x,y" of members 1, 2, ... (the leader, member 0, stands on the group's point).</summary>
public sealed class MechFormationTable
{
    private readonly FormationOffset[][] _formations;

    private MechFormationTable(FormationOffset[][] formations) => _formations = formations;

    public int Count => _formations.Length;

    public static MechFormationTable Load(GameContent content) => new(FormationOffset.Read(content, "HERCFORM.TXT"));

    public FormationOffset? OffsetFor(int formation, int member) => FormationOffset.Of(_formations, formation, member);
}

/// <summary>One member's place in a formation, from its leader with the group facing +Y, and the
/// turn (binary angle) it takes from the group's heading.</summary>
public readonly record struct FormationOffset(int X, int Y, short HeadingNudge)
{
    internal static FormationOffset[][] Read(GameContent content, string name) =>
        [.. TableText.Lines(content, name).Select(line => Row(line.Split('|')[0]))];

    internal static FormationOffset[] Row(string text) =>
        [.. text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(TableText.Numbers)
            .Select(n => n.Length >= 2 ? new FormationOffset(n[0], n[1], n.Length > 2 ? (short)n[2] : (short)0)
                : throw new InvalidDataException($"Not a formation place: {text}"))];

    internal static FormationOffset? Of(FormationOffset[][] formations, int formation, int member) =>
        formation < 0 || formation >= formations.Length || member < 0 || member > formations[formation].Length ? null
        : member == 0 ? default(FormationOffset) : formations[formation][member - 1];
}
