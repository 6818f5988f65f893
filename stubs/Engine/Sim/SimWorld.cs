// Stands in for the engine's simulated world: real work, it holds the terrain objects stand on.
using Brirator.Engine.Terrain;

namespace Brirator.Engine.Sim;

public sealed class SimWorld(HeightGrid terrain)
{
    public HeightGrid Terrain { get; internal set; } = terrain;
}
