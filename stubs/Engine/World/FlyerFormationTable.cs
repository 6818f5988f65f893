// Stands in for the engine's flyer formation table: real work, read from DAT\FLYRFORM.TXT in the install.
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>Where each flyer of a flight stands from its leader, by formation: one formation a line, the
/// offsets "x,y" of members 1, 2, ...</summary>
public sealed class FlyerFormationTable
{
    private readonly FormationOffset[][] _formations;

    private FlyerFormationTable(FormationOffset[][] formations) => _formations = formations;

    public int Count => _formations.Length;

    public static FlyerFormationTable Load(GameContent content) => new(FormationOffset.Read(content, "FLYRFORM.TXT"));

    public FormationOffset? OffsetFor(int formation, int member) => FormationOffset.Of(_formations, formation, member);
}
