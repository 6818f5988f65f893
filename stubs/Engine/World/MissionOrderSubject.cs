// Stands in for the engine's order subjects (real: the subject kind word an order record holds).
namespace Brirator.Engine.World;

/// <summary>What an order's subject reference names: a group, or a Herc, flyer or base on its roster.</summary>
public enum MissionOrderSubject
{
    Group = 0,
    Unit = 1,
    Plane = 2,
    Object = 3,
}
