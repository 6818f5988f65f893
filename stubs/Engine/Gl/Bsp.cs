// Stands in for the engine's BSP draw ordering (plain stand-in): a model's tree, and the group of its cells that
// draws at one transform. The stand-in renderer draws cells in list order and keeps no planes.
using System.Numerics;

namespace Brirator.Engine.Gl;

public sealed class BspTree;

public sealed class BspDrawGroup(BspTree tree, Func<Matrix4x4> transform)
{
    public BspTree Tree { get; } = tree;
    public Func<Matrix4x4> Transform { get; } = transform;

    /// <summary>A group for an object standing still, its transform read when drawn.</summary>
    public static BspDrawGroup AtRest(BspTree tree, Func<Matrix4x4> transform) => new(tree, transform);
}
