// Stands in for the engine's PlayerMachineSource (real work): where a mission's launch takes the player's HERC from.
namespace Brirator.Engine.Shell;

public enum PlayerMachineSource
{
    /// <summary>The campaign's own HERC for the player.</summary>
    Campaign,
    /// <summary>The career's HERCs, for the player and the squad.</summary>
    Career,
    /// <summary>An archived mission, a file a campaign loads, played as its file lists the squad: the editor reads its
    /// campaign variables as the campaign sets them.</summary>
    Custom,
    /// <summary>The HERC the mission lists for the player: a saved, included or new mission, outside the campaign, where
    /// the editor reads every campaign variable but the drawn ones as 0.</summary>
    FromList,
    /// <summary>The HERC the launch's seed draws.</summary>
    FromSeed,
    /// <summary>A stock HERC of the type chosen on the practice screen: an archived practice mission, outside the campaign.</summary>
    HercType,
    /// <summary>The practice screen's HERC, taken from its table's row 36.</summary>
    Row36,
}
