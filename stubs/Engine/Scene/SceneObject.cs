// Stands in for the engine's scene object: real work, a placed unit with the model it is drawn with.
using Brirator.Engine.Sim;
using Brirator.Engine.World;

namespace Brirator.Engine.Scene;

/// <summary>A unit in the scene: the simulated object, its model (null where it has none) and the
/// placement it was built and stood from.</summary>
public sealed class SceneObject(SimObject @object, SceneModel? model, MissionPlacement placement)
{
    public SimObject Object { get; } = @object;
    public SceneModel? Model { get; } = model;
    public MissionPlacement Placement { get; set; } = placement;
}
