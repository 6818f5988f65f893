// Stands in for the engine's Herc object: real work, from the install's Herc type table.
using Brirator.Engine.World;

namespace Brirator.Engine.Sim;

public sealed class MechObject(MechType type, MissionSide side) : SimObject(side, type.ShapeRadius)
{
    public MechType Type { get; } = type;
}
