// Stands in for the engine's scene models: a plain stand-in. The engine's shapes and textures are not here, so each
// unit type is drawn as a box of its size in its kind's colour; no cells, ground shapes or texture atlases.
using System.Numerics;
using Brirator.Engine.Gl;
using Brirator.Engine.Render;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Scene;

/// <summary>A model: its key, its triangles (render space, standing on y = 0), and the parts the stand-in never has.</summary>
public sealed class SceneModel(string key, MeshVertex[] mesh)
{
    public string Key { get; } = key;
    public MeshVertex[] Mesh { get; } = mesh;
    public int TriangleVertexCount => Mesh.Length;
    public int PointVertexCount => 0;
    public ModelCell[] Cells { get; } = [];
    public ModelMesh? GroundMesh => null;
    public ModelAtlas? Atlas => null;
}

public sealed record ModelMesh(MeshVertex[] Vertices, int TriangleVertexCount, int PointVertexCount);

/// <summary>A cell of a model drawn by parts: its mesh, whether it lies on the ground, when it shows, its BSP leaf and paint layer.</summary>
public sealed record ModelCell(MeshVertex[] Vertices, int TriangleVertexCount, int PointVertexCount, bool Ground, CellGate Gate, CellLeaf? Leaf, int Layer);

/// <summary>When a cell shows: in the frames its bits name (any, without bits), at its level of detail.</summary>
public sealed record CellGate(int Frames, int Level, CellDetail? Detail)
{
    public bool VisibleIn(int cellFrames) => Frames == 0 || (Frames & cellFrames) != 0;
}

public sealed record CellDetail(int LevelCount);

public sealed record CellLeaf(BspTree Tree, int Index);

/// <summary>A texture atlas: its frames, stacked, as RGBA.</summary>
public sealed class ModelAtlas(int frameCount, int width, int height, byte[] rgba)
{
    public int FrameCount { get; } = frameCount;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public GpuTexture Upload(GL gl) => new(gl, rgba, Width, Height);
}

/// <summary>A theater's terrain textures.</summary>
public sealed record TerrainBank(ModelAtlas Atlas);

/// <summary>Sky and fog; the stand-in renderer draws neither, so there is nothing to apply.</summary>
public sealed class SceneAtmosphere
{
    public void ApplyTo(SceneRenderer renderer) { }
}

/// <summary>What the scene is drawn with: the terrain's mesh and look, and a model for each unit type built so far.</summary>
public sealed class SceneModels(HeightGrid terrain)
{
    private readonly Dictionary<string, SceneModel> _models = [];

    public SceneAtmosphere Atmosphere { get; } = new();
    public byte[]? ShadeRamps => null;
    public byte[]? PaletteRamp => null;
    public float[]? DistanceBands => null;
    public TerrainBank? TerrainBank => null;
    public object? TerrainShading => null;
    public MeshVertex[] TerrainMesh { get; private set; } = TerrainMeshBuilder.Build(terrain);
    public IEnumerable<SceneModel> All => _models.Values;

    internal void Resurface(HeightGrid terrain) => TerrainMesh = TerrainMeshBuilder.Build(terrain);

    /// <summary>A unit type's box: as wide as the unit, as tall as wide.</summary>
    internal SceneModel Of(MissionUnitKind kind, int type, int radius)
    {
        var key = $"{kind} {type}";
        if (_models.TryGetValue(key, out var model)) return model;
        var color = kind switch { MissionUnitKind.Herc => new Vector3(0.8f, 0.3f, 0.2f), MissionUnitKind.Flyer => new Vector3(0.3f, 0.5f, 0.9f), _ => new Vector3(0.6f, 0.6f, 0.55f) };
        var r = MathF.Max(WorldScale.DistanceToRender(radius), 0.5f);
        Vector3[] corners = [.. Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -r : r, (i & 2) == 0 ? 0 : 2 * r, (i & 4) == 0 ? -r : r))];
        int[] faces = [0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3];
        var mesh = faces.Select((corner, i) => new MeshVertex(corners[corner], color * (0.6f + 0.4f * (i / 6 % 3) / 2f))).ToArray();
        return _models[key] = new SceneModel(key, mesh);
    }
}
