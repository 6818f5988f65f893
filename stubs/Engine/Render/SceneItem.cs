// Stands in for the engine's scene item (plain stand-in): one mesh drawn at a transform, with the flags the editor sets.
using System.Numerics;
using Brirator.Engine.Gl;

namespace Brirator.Engine.Render;

public sealed class SceneItem(GpuMesh mesh, Matrix4x4 transform, uint? texture)
{
    public GpuMesh Mesh { get; } = mesh;
    public uint? Texture { get; } = texture;
    public Matrix4x4 Transform { get; set; } = transform;
    public bool Visible { get; set; } = true;
    public bool ShowGrid { get; set; }
    public bool ShowHighlight { get; set; }
    public bool CellQuantisedFog { get; set; }
    public bool GroundFill { get; set; }
    public DrawEntry? Filing { get; set; }
    public BspDrawGroup? BspGroup { get; set; }
    public int BspLeaf { get; set; }
    public int PaintLayer { get; set; }
}
