// Stands in for the engine's mission sides (real: the side word a group record holds).
namespace Brirator.Engine.World;

/// <summary>The two sides a mission's groups fight on, as the group record's side word holds them.</summary>
public enum MissionSide : short
{
    Human = 0,
    Cybrid = 1,
}

/// <summary>The other names the engine's parts give the sides; not enum members, so a list of the sides
/// holds each once.</summary>
public static class MissionSideNames
{
    extension(MissionSide)
    {
        public static MissionSide Player => MissionSide.Human;
        public static MissionSide Hostiles => MissionSide.Cybrid;
        public static MissionSide Side1 => MissionSide.Cybrid;
        public static MissionSide CivilWar => MissionSide.Cybrid;
    }
}
