// Stands in for the engine's flyer object: real work, from the install's flyer type table.
using Brirator.Engine.World;

namespace Brirator.Engine.Sim;

public sealed class FlyerObject(MechType type, MissionSide side) : SimObject(side, type.ShapeRadius);
