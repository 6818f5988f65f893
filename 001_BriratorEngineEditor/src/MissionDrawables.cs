/*
 * Uploads a mission's terrain and object models to the GPU once per model key, and keeps a flat
 * list of scene items for the renderer, with one ObjectDraw per scene object recording its items,
 * ground shape and filing entry. The constructor sets renderer state from the scene's models,
 * uploads the terrain and every model, then adds each indexed object. Add, Move and Remove keep
 * the item list, ground layer and filing in step as objects change. Visibility follows two
 * predicates from the mission index: objects outside the scene are hidden and parked in an
 * off-scene list, while waiting objects have their items listed in WaitingItems. Each GPU resource
 * passes through Keep, so Dispose releases them together.
 */
using System.Numerics;
using Brirator.Engine.Gl;
using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Silk.NET.OpenGL;

namespace Brirator.Engine.Editor;

/// <summary>
/// The mission's drawable Object models.
/// </summary>
internal sealed class MissionDrawables : IDisposable
{
    private readonly GL _gl;
    /// <summary>
    /// Every mesh and texture created here, in creation order; Dispose walks this list, so an
    /// upload not passed through Keep would never be released.
    /// </summary>
    private readonly List<IDisposable> _uploads = new();
    /// <summary>
    /// Items of objects the in-scene predicate rejected; they were made invisible, and
    /// RefreshWaiting shows them again before refiling.
    /// </summary>
    private readonly List<SceneItem> _offScene = new();
    private readonly GpuMesh _terrainMesh;
    private readonly Dictionary<string, GpuMesh> _modelMeshes = new();
    /// <summary>
    /// One mesh per model cell, in the same order as model.Cells, which Add relies on when indexing
    /// both arrays with the same i.
    /// </summary>
    private readonly Dictionary<string, GpuMesh[]> _modelCells = new();
    private readonly Dictionary<string, GpuTexture> _modelTextures = new();
    private readonly Dictionary<string, GpuMesh> _groundMeshes = new();
    /// <summary>
    /// CPU copy of the terrain vertices; UploadTerrain pushes a range of it to the GPU mesh after
    /// edits.
    /// </summary>
    private readonly MeshVertex[] _terrainVertices;
    /// <summary>
    /// The terrain item sits at index 0, since GroundLayer is built on it, followed by object items
    /// in the order they were added.
    /// </summary>
    private readonly List<SceneItem> _items;
    public List<SceneItem> WaitingItems { get; } = new();

    // Held by reference identity.
    private readonly Dictionary<SceneObject, ObjectDraw> _objects =
        new Dictionary<SceneObject, ObjectDraw>(ReferenceEqualityComparer.Instance);

    private readonly Func<SceneObject, bool> _isWaiting;
    private readonly Func<SceneObject, bool> _inScene;
    private readonly MissionScene _scene;

    /// <summary>
    /// GroundLayer must exist before the objects are added, because Add appends ground shapes to
    /// it.
    /// </summary>
    public MissionDrawables(GL gl, SceneRenderer renderer, EditorMission mission, EditorSettings settings)
    {
        _gl = gl;
        _isWaiting = mission.Index.IsWaiting;
        _inScene = mission.Index.InScene;
        MissionScene scene = _scene = mission.Scene;
        scene.Models.Atmosphere.ApplyTo(renderer);
        renderer.SetShadeRamps(scene.Models.ShadeRamps);
        renderer.SetPaletteRamp(scene.Models.PaletteRamp);
        renderer.DistanceBands = scene.Models.DistanceBands;
        _terrainVertices = scene.Models.TerrainMesh;
        var terrainMesh = _terrainMesh = Keep(new GpuMesh(gl, _terrainVertices));
        // Without a terrain bank the atlas is null, and the terrain item gets no texture handle.
        var atlas = scene.Models.TerrainBank is null ? null : Keep(scene.Models.TerrainBank.Atlas.Upload(gl));
        foreach (var model in scene.Models.All) UploadModel(model);
        _items = new List<SceneItem>
        {
            new SceneItem(terrainMesh, Matrix4x4.Identity, atlas?.Handle)
            {
                ShowGrid = settings.ShowGrid,
                ShowHighlight = true,
                CellQuantisedFog = true,
                GroundFill = true,
            },
        };
        GroundLayer = new GroundShapeLayer(_items[0], scene.World.Terrain) { ShapesFollowWalk = false };

        foreach (var sceneObject in mission.Index.Objects) Add(sceneObject);
    }

    public IReadOnlyList<SceneItem> Items => _items;
    public GroundShapeLayer GroundLayer { get; }

    public void Add(SceneObject sceneObject)
    {
        var model = DrawnModel(sceneObject);
        // An object is added at most once, so re-adding one requires Remove first.
        if (model is null || _objects.ContainsKey(sceneObject)) return;
        UploadModel(model);
        var cellFrames = sceneObject.Object.CellFrames;
        uint? modelTexture = _modelTextures.TryGetValue(model.Key, out var texture) ? texture.Handle : null;
        var draw = new ObjectDraw { Transform = MissionScene.TransformOf(sceneObject) };
        var transform = draw.Transform;
        if (_modelCells.TryGetValue(model.Key, out var cells))
        {
            var groups = new Dictionary<BspTree, BspDrawGroup>();
            for (var i = 0; i < cells.Length; i++)
            {
                var spec = model.Cells[i];
                if (spec.Ground) continue;          // its place on the ground layer
                if (!spec.Gate.VisibleIn(cellFrames)) continue;
                var detail = spec.Gate.Detail;
                // For a detail gate with LevelCount 3, only cells at Level 2 are drawn.
                if (detail is not null && spec.Gate.Level != detail.LevelCount - 1) continue;   // only the last level is drawn
                var item = new SceneItem(cells[i], transform, modelTexture);
                draw.Items.Add(item);
                if (spec.Leaf is { } leaf)
                {
                    // One BspDrawGroup per BSP tree for this object, shared by its leaf items. It
                    // reads draw.Transform through a closure, so a later Move reaches it without
                    // rebuilding.
                    if (!groups.TryGetValue(leaf.Tree, out var bspGroup))
                        groups[leaf.Tree] = bspGroup = BspDrawGroup.AtRest(leaf.Tree, () => draw.Transform);
                    item.BspGroup = bspGroup;
                    item.BspLeaf = leaf.Index;
                    item.PaintLayer = spec.Layer;
                }
            }
        }
        else
        {
            // The object is then never recorded, so Move and Remove ignore it.
            if (!_modelMeshes.TryGetValue(model.Key, out var mesh)) return;
            draw.Items.Add(new SceneItem(mesh, transform, modelTexture));
        }
        if (_groundMeshes.TryGetValue(model.Key, out var ground))
        {
            var groundItem = new SceneItem(ground, transform, modelTexture);
            draw.Items.Add(groundItem);
            // Index into GroundLayer.Shapes, which Remove shifts when an earlier shape is removed.
            draw.GroundShape = GroundLayer.Shapes.Count;
            GroundLayer.Shapes.Add(new GroundShapeDraw(groundItem,
                sceneObject.Object.Position, sceneObject.Object.HitRadius));
        }
        draw.Entry = new DrawEntry(sceneObject.Object) { Tag = DrawFiling.TagOf(sceneObject.Object) };
        DrawFiling.Place(draw.Entry, sceneObject.Object);
        foreach (var item in draw.Items) item.Filing = draw.Entry;
        _objects[sceneObject] = draw;
        _items.AddRange(draw.Items);
        FileItems(sceneObject, draw);
    }

    /// <summary>The model drawn for the Object: a Base showing its hulk draws the hulk's
    /// model when there is one, everything else its own.</summary>
    private SceneModel? DrawnModel(SceneObject sceneObject)
    {
        if (sceneObject.Object is BaseObject { ShowingHulk: true } b)
        {
            // Falls back to the object's own model when the scene has no hulk for that index.
            var hulk = _scene.Hulk((int)b.Type.HulkTypeIndex);
            if (hulk is not null) return hulk;
        }
        return sceneObject.Model;
    }

    public void Remove(SceneObject sceneObject)
    {
        if (!_objects.Remove(sceneObject, out var draw)) return;
        foreach (var item in draw.Items)
        {
            _items.Remove(item);
            WaitingItems.Remove(item);
            _offScene.Remove(item);
        }
        // Removing shape 2 out of five shifts shapes 3 and 4 down, so the objects that held
        // indices 3 and 4 now hold 2 and 3.
        if (draw.GroundShape >= 0)
        {
            GroundLayer.Shapes.RemoveAt(draw.GroundShape);
            foreach (var other in _objects.Values)
                if (other.GroundShape > draw.GroundShape) other.GroundShape--;
        }
    }

    /// <summary>Show everything the filter had hidden, then hide what it wants: run when
    /// the filter changes.</summary>
    public void RefreshWaiting()
    {
        // Both lists are emptied before every object is refiled, so no item stays hidden by an
        // earlier filter state.
        foreach (var item in WaitingItems.Concat(_offScene)) item.Visible = true;
        WaitingItems.Clear();
        _offScene.Clear();
        foreach (var (sceneObject, draw) in _objects) FileItems(sceneObject, draw);
    }

    private void FileItems(SceneObject sceneObject, ObjectDraw draw)
    {
        // Off-scene takes precedence, so such an object is never also listed as waiting. Waiting
        // items stay visible here.
        if (!_inScene(sceneObject))
        {
            foreach (var item in draw.Items) item.Visible = false;
            _offScene.AddRange(draw.Items);
            return;
        }
        if (_isWaiting(sceneObject))
            WaitingItems.AddRange(draw.Items);
    }

    /// <summary>Every Object with its group visible: the ones the filter shows.</summary>
    public IEnumerable<SceneObject> Shown => _objects
        .Where(entry => entry.Value.Items.Count > 0 && entry.Value.Items[0].Visible)
        .Select(entry => entry.Key);

    public void Move(SceneObject sceneObject)
    {
        if (!_objects.TryGetValue(sceneObject, out var draw)) return;
        // Only the transform, filing place and ground position are updated. The drawn model and
        // cell gates are not re-evaluated.
        draw.Transform = MissionScene.TransformOf(sceneObject);
        foreach (var item in draw.Items) item.Transform = draw.Transform;
        if (draw.Entry is not null) DrawFiling.Place(draw.Entry, sceneObject.Object);

        if (draw.GroundShape >= 0)
        {
            var shape = GroundLayer.Shapes[draw.GroundShape];
            // The record is replaced with a copy holding the new position. Its item and hit radius
            // are kept.
            GroundLayer.Shapes[draw.GroundShape] = shape with { Position = sceneObject.Object.Position };
        }
    }

    public void UploadTerrain(int firstVertex, int vertexCount)
    {
        // The range must lie within _terrainVertices, or AsSpan throws.
        _terrainMesh.Update(firstVertex, _terrainVertices.AsSpan(firstVertex, vertexCount));
    }

    private void UploadModel(SceneModel model)
    {
        // A key already uploaded is skipped, so objects sharing a model share the same GPU data.
        if (_modelCells.ContainsKey(model.Key) || _modelMeshes.ContainsKey(model.Key)) return;
        if (model.Cells.Length > 0)
        {
            _modelCells[model.Key] = model.Cells
                .Select(cell => Keep(new GpuMesh(_gl!, cell.Vertices, cell.TriangleVertexCount, cell.PointVertexCount)))
                .ToArray();
        }
        else
        {
            _modelMeshes[model.Key] = Keep(new GpuMesh(_gl!, model.Mesh, model.TriangleVertexCount, model.PointVertexCount));
        }
        // A ground mesh is uploaded only when it has vertices. Add checks this dictionary to
        // decide whether an object gets a ground shape.
        if (model.GroundMesh is { } ground && ground.Vertices is { Length: > 0 })
            _groundMeshes[model.Key] = Keep(new GpuMesh(_gl!, ground.Vertices, ground.TriangleVertexCount, ground.PointVertexCount));
        if (model.Atlas is not null) _modelTextures[model.Key] = Keep(model.Atlas.Upload(_gl!));
    }

    public void Dispose()
    {
        foreach (var upload in _uploads) upload.Dispose();
        // Clearing the list means a second Dispose call releases nothing again.
        _uploads.Clear();
    }

    private T Keep<T>(T upload) where T : IDisposable
    {
        _uploads.Add(upload);
        return upload;
    }

    private sealed class ObjectDraw
    {
        public Matrix4x4 Transform;
        public readonly List<SceneItem> Items = new();
        public DrawEntry? Entry;
        /// <summary>
        /// -1 marks an object with no shape on the ground layer.
        /// </summary>
        public int GroundShape = -1;
    }
}
