using Brirator.Engine.Render;
using Brirator.Engine.Scene;
using Brirator.Engine.Numerics;
using Brirator.Engine.Sim;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brirator.Engine.Editor;

/// <summary>
/// Redoes the levelling of the ground under a mission's structures and base pads when they move,
/// settles the objects onto the ground that results, and rebuilds the part of the terrain mesh that
/// changed.
/// </summary>
internal sealed class TerrainLeveller
{
    private readonly SimWorld _world;
    private readonly MissionScene _scene;
    private readonly MissionIndex _index;
    private readonly TerrainMaterialTable _materials;
    private readonly MissionOverlay _overlay;
    private readonly Action<SceneObject, Vec3i, int> _place;

    private HeightGrid _terrain => _world.Terrain;

    private bool _forced;

    /// <summary>The heights and materials the mesh was last built over, one byte a cell — what they
    /// are compared with to find the cells that changed.</summary>
    private byte[] _meshed = [];
    private byte[] _meshedMaterials = [];
    /// <summary>
    /// The footprints the ground was last levelled for — see <see cref="Footprints"/>.
    /// </summary>
    private int[] _levelledFor = [];

    private bool _flattening = true;

    public TerrainLeveller(MissionScene scene, MissionIndex index, TerrainMaterialTable materials,
        MissionOverlay overlay, Action<SceneObject, Vec3i, int> place)
    {
        _world = scene.World;
        _scene = scene;
        _index = index;
        _materials = materials;
        _overlay = overlay;
        _place = place;
        // The ground as it is at construction becomes the baseline for the first comparison.
        Reset();
    }

    /// <summary>
    /// Whether structures flatten the ground under them; changing it makes the next
    /// <see cref="Relevel"/> run.
    /// </summary>
    public bool Flattening
    {
        get => _flattening;
        set
        {
            if (_flattening == value)
                return;

            _flattening = value;
            _forced = true;
        }
    }

    /// <summary>
    /// Makes the next <see cref="Relevel"/> run even though no footprint has moved.
    /// </summary>
    public void Invalidate() => _forced = true;

    /// <summary>Raised with the first vertex and the count the terrain mesh rebuild reports after a <see cref="Relevel"/>
    /// changed the ground.</summary>
    public event Action<int, int>? Changed;

    /// <summary>
    /// Takes the ground as it now is as the one the mesh was built over, and the current footprints
    /// as the ones it was levelled for.
    /// </summary>
    public void Reset()
    {
        _meshed = new byte[_terrain.Width * _terrain.Height];
        _meshedMaterials = new byte[_meshed.Length];
        for (var y = 0; y < _terrain.Height; y++)
        {
            for (var x = 0; x < _terrain.Width; x++)
            {
                _meshed[_terrain.CellIndex(x, y)] = _terrain.RawHeightAt(x, y);
                _meshedMaterials[_terrain.CellIndex(x, y)] = (byte)_terrain.MaterialIndexAt(x, y);
            }
        }
        _levelledFor = Footprints();
        // With flattening off, the first Relevel runs even though no footprint moved, so the
        // ground is rebuilt unflattened.
        _forced = !_flattening;
    }

    public void Relevel()
    {
        var footprints = Footprints();
        // The comparison is element by element, so objects listed in a new order also count as a
        // move.
        if (!_forced && footprints.AsSpan().SequenceEqual(_levelledFor))
            return;

        _forced = false;
        _levelledFor = footprints;

        // The ground starts again from unlevelled, unpainted heights and materials, so old
        // footprints and pads leave no trace. This is why pads are painted again on every run.
        _terrain.RestoreUnlevelledHeights();
        _terrain.RestoreUnpaintedMaterials();

        // With flattening on, every structure's footprint is marked for levelling.
        if (_flattening)
        {
            foreach (var made in _index.Objects)
            {
                if (made.Object is BaseObject structure)
                    _terrain.MarkStructureFootprint(structure.Position.X, structure.Position.Y, structure.ShapeRadius);
            }

        }

        // The base pads are painted onto the ground either way.
        foreach (var pad in _index.BasePads)
        {
            _terrain.PaintFormationPad(pad.Anchor.X, pad.Anchor.Y, pad.Layout.MaterialIndex,
                _materials[pad.Layout.MaterialIndex].BlockShift, pad.Layout.Dimension, pad.Layout.Map);
        }

        // The marked footprints are flattened; with flattening off the surface is only rebuilt.
        if (_flattening)
            _terrain.FlattenStructureFootprints();
        else
            _terrain.RebuildSurface();

        // The cells whose height or material differ from what the mesh was last built over.
        var dirtyMinX = int.MaxValue;
        var dirtyMinY = int.MaxValue;
        // A maximum of -1 means no cell changed. A minimum can reach -1 when a height on the first
        // row or column changed.
        var dirtyMaxX = -1;
        var dirtyMaxY = -1;
        var levelChanged = false;
        for (var y = 0; y < _terrain.Height; y++)
        {
            for (var x = 0; x < _terrain.Width; x++)
            {
                var cell = _terrain.CellIndex(x, y);
                var raw = _terrain.RawHeightAt(x, y);
                var material = (byte)_terrain.MaterialIndexAt(x, y);
                var heightChanged = raw != _meshed[cell];
                if (!heightChanged && material == _meshedMaterials[cell])
                    continue;

                // The baseline is updated here so the next Relevel compares against what the mesh
                // is about to be built over.
                _meshed[cell] = raw;
                _meshedMaterials[cell] = material;
                levelChanged |= heightChanged;

                // A changed height also moves the corners it shares with the cells before it.
                dirtyMinX = Math.Min(dirtyMinX, heightChanged ? x - 1 : x);
                dirtyMinY = Math.Min(dirtyMinY, heightChanged ? y - 1 : y);
                dirtyMaxX = Math.Max(dirtyMaxX, x);
                dirtyMaxY = Math.Max(dirtyMaxY, y);
            }
        }

        // Nothing changed; the mesh stays as it is.
        if (dirtyMaxX < 0)
            return;

        // A change of material alone rebuilds the mesh but moves neither objects nor the overlay.
        if (levelChanged)
        {
            // Only a changed height moves the objects and the overlay.
            Settle();
            _overlay.Redrape();
        }

        var terrainModels = _scene.Models;
        var (first, next) = Brirator.Engine.Render.TerrainMeshBuilder.Rebuild(
            terrainModels.TerrainMesh, _terrain, terrainModels.TerrainBank, terrainModels.TerrainShading,
            dirtyMinX, dirtyMinY, dirtyMaxX, dirtyMaxY);
        // Raised only when some cell changed, since an unchanged ground returns before this.
        Changed?.Invoke(first, next - first);
    }

    /// <summary>
    /// Puts every object back onto the ground as it now is: a structure at the ground's height under
    /// it, a mech and a flyer where they settle; anything else stays where it is.
    /// </summary>
    private void Settle()
    {
        foreach (var made in _index.Objects)
        {
            var stood = made.Object.Position;
            // A flyer settles from its spawn position for its placement, not from where it stands,
            // and takes into account whether it is asleep.
            var settled = made.Object switch
            {
                BaseObject => new Vec3i(stood.X, stood.Y, _terrain.HeightAtWorld(stood.X, stood.Y)),
                MechObject mech => GroundStanding.Settled(_terrain, mech, stood, false),
                FlyerObject flyer => GroundStanding.Settled(_terrain, flyer,
                    MissionScene.SpawnPosition(_terrain, flyer, made.Placement), _index.Asleep(made)),
                _ => stood,
            };
            // Only objects whose settled position differs are passed to the callback.
            if (settled != stood)
            {
                // Moved through the given callback rather than on the object itself.
                _place(made, settled, made.Object.Heading);
            }
        }
    }

    /// <summary>
    /// What <see cref="Relevel"/> might change the ground for: every structure's position and radius,
    /// then every base pad's anchor, one after another.
    /// </summary>
    private int[] Footprints()
    {
        // A flat list with three ints per structure, then two per pad. For example, two structures
        // and one pad give 8 ints.
        var footprints = new List<int>();
        foreach (var made in _index.Objects)
        {
            if (made.Object is BaseObject baseObject)
            {
                footprints.Add(baseObject.Position.X);
                footprints.Add(baseObject.Position.Y);
                footprints.Add(baseObject.ShapeRadius);
            }
        }

        foreach (var pad in _index.BasePads)
        {
            footprints.Add(pad.Anchor.X);
            footprints.Add(pad.Anchor.Y);
        }

        return [.. footprints];
    }
}
