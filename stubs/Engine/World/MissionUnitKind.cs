// Stands in for the engine's unit kinds (real: the member kind word a group record holds).
namespace Brirator.Engine.World;

/// <summary>What a group's members are, by the group record's member kind: 0 Hercs, 1 flyers, 2 bases
/// (structures and ground vehicles). The other names are the same kinds as the engine's parts call them.</summary>
public enum MissionUnitKind
{
    Herc = 0,
    Flyer = 1,
    Base = 2,
    Mech = Herc,
    MissionHerc = Herc,
    HercGroup = Herc,
    Air = Flyer,
    Flight = Flyer,
    FlyerGroup = Flyer,
    Bases = Base,
    Building = Base,
    DedicatedStructure = Base,
    Structure = Base,
    Vehicle = Base,
    GroundGroup = Base,
}
