using Brirator.Engine.Content;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>The rosters that decide how a group of units arranges itself: the formation shown while
/// playing and the cells a placement rule may target, with the names shown for them.</summary>
internal sealed record PlacementTables(
    MechFormationTable Mechs,
    FlyerFormationTable Flyers,
    BaseFormationTable Bases,
    UnitTypeNames? MechNames = null,
    UnitTypeNames? FlyerNames = null)
{
    /// <summary>
    /// Load always fills both name tables, so only records built directly through the constructor
    /// can lack them. The three formation tables are always required.
    /// </summary>
    public static PlacementTables Load(GameContent content)
        => new(
            MechFormationTable.Load(content),
            FlyerFormationTable.Load(content),
            BaseFormationTable.Load(content),
            UnitTypeNames.LoadMechs(content),
            UnitTypeNames.LoadFlyers(content));
}
