// Stands in for the engine's mission sides (real: the side word a group record holds).
namespace Brirator.Engine.World;

/// <summary>The two sides a mission's groups fight on, as the group record's side word holds them.</summary>
public enum MissionSide : short
{
    Human = 0,
    Cybrid = 1,
    Player = Human,
    Hostiles = Cybrid,
    Side1 = Cybrid,
    CivilWar = Cybrid,
}
