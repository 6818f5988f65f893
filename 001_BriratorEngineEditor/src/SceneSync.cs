using System.Numerics;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using Brirator.Engine.Terrain;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Keeps the scene of a mission being edited in line with its document. Every edit goes through
/// <see cref="Run{T}"/>, which applies it to the document and afterwards brings the scene into
/// line with the document. Rebuilding takes an object built before again where its kind, type,
/// weapons and starting condition are unchanged; otherwise the object is built anew, and a
/// placement the scene cannot build is left out.
/// </summary>
internal sealed class SceneSync
{
    private readonly MissionDocument _source;
    private readonly MissionScene _scene;
    private readonly SimWorld _world;
    private HeightGrid _terrain => _world.Terrain;
    private readonly PlacementTables _tables;
    private readonly MissionIndex _index;
    private readonly MissionOverlay _overlay;
    private readonly ScenePicker _picker;
    private readonly MissionOutliner _outliner;
    private readonly SelectionState _selection;

    /// <summary>
    /// The objects built for each key, most recent first: each sync takes one of them again
    /// before building another. <see cref="Built"/> walks it.
    /// </summary>
    private readonly Dictionary<ObjectKey, List<SceneObject>> _built = new();

    public SceneSync(MissionDocument source, MissionScene scene, PlacementTables tables,
        MissionIndex index, MissionOverlay overlay, ScenePicker picker, MissionOutliner outliner,
        SelectionState selection)
    {
        _source = source;
        _scene = scene;
        _world = scene.World;
        _tables = tables;
        _index = index;
        _overlay = overlay;
        _picker = picker;
        _outliner = outliner;
        _selection = selection;
        foreach (var placed in index.Objects)
        {
            // Every object the index already holds starts its own list under its key, so the first
            // sync can take it again instead of building a second one.
            _built[index.KeyOf(placed)!.Value] = [placed];
        }
    }

    /// <summary>
    /// Raised after a rebuild in which an object was placed that was not placed before, once
    /// the index, the picker, the overlay and the outliner have taken it in.
    /// </summary>
    public event Action<SceneObject>? Added;

    /// <summary>
    /// Raised when an object was moved to another position or heading, once the picker has
    /// taken the move in.
    /// </summary>
    public event Action<SceneObject>? Moved;

    /// <summary>
    /// Raised during a rebuild for each object the document no longer places, before the index
    /// drops it.
    /// </summary>
    public event Action<SceneObject>? Removed;

    /// <summary>
    /// Raised after every rebuild, once the index, the picker, the overlay and the outliner
    /// agree with the scene.
    /// </summary>
    public event Action? Rebuilt;

    /// <summary>
    /// Every object built for the document so far, placed now or kept to be taken again.
    /// </summary>
    public IEnumerable<SceneObject> Built => _built.Values.SelectMany(objects => objects);

    /// <summary>
    /// Builds the objects of a scene about to be created for a plan, keyed by object; a
    /// placement the scene cannot build is left out.
    /// </summary>
    public static Dictionary<ObjectKey, SceneObject> Create(
        MissionScene scene, MissionDocument source, LayoutPlan plan)
    {
        var built = new Dictionary<ObjectKey, SceneObject>();
        foreach (var planned in plan.Objects)
        {
            var sceneObject = scene.CreateObject(PlacementOf(planned));
            if (sceneObject is { } created)
            {
                built[planned.Key] = created;
            }
        }

        return built;
    }

    /// <summary>
    /// The placement an object is built with.
    /// </summary>
    public static MissionPlacement PlacementOf(PlannedObject planned) =>
        new(planned.Kind, planned.TypeIndex, planned.TypeName, -1, -1,
            planned.Place.Position, planned.Place.Heading,
            planned.WeaponRefs, planned.WeaponSecondary, planned.Squad, -1, planned.Side,
            planned.AiCruiseSpeed, planned.AiRadarActive, planned.Place.FormationOffset,
            planned.Place.FlyerFormationOffset, -1, -1, planned.StartingCondition,
            null, null, planned.Place.GroundPoint);

    /// <summary>
    /// Applies one edit to the document and brings the scene in line with it.
    /// </summary>
    public T Run<T>(Func<T> edit)
    {
        // The edit runs before the sync, so an edit that throws leaves the scene as it was and the
        // exception reaches the caller.
        var change = edit();
        Sync();
        return change;
    }

    /// <summary>
    /// Restores the document to an earlier state and holds the scene to it.
    /// </summary>
    public void Undo(MsnEdit change) => Run(() =>
    {
        _source.Undo(change);
        return change;
    });

    /// <summary>
    /// Moves the document on to a state that was undone earlier and holds the scene to it.
    /// </summary>
    public void Redo(MsnEdit change) => Run(() =>
    {
        _source.Redo(change);
        return change;
    });

    /// <summary>
    /// Brings the scene into line with the document: plans its layout again, and leaves the
    /// index, picker, overlay and outliner agreeing with it before <see cref="Rebuilt"/> fires.
    /// </summary>
    public void Sync()
    {
        var plan = LayoutPlacement.Place(_source.Layout, _tables);
        // Compared by reference, so Added fires only for objects the index did not hold before
        // this sync, not for objects taken again.
        var before = _index.Objects.ToHashSet(ReferenceEqualityComparer.Instance);
        var built = new Dictionary<ObjectKey, SceneObject>();
        // Keeps two planned objects under one key from taking the same built object in one sync.
        var placedNow = new HashSet<SceneObject>(ReferenceEqualityComparer.Instance);
        foreach (var planned in plan.Objects)
        {
            var placement = PlacementOf(planned);
            var sceneObject = Reuse(planned.Key, placement, placedNow) ?? Build(planned.Key, placement);
            if (sceneObject is null)
            {
                // A placement the scene cannot build is not in the result, so the index drops it
                // on reload.
                continue;
            }

            placedNow.Add(sceneObject);
            built[planned.Key] = sceneObject;
            // A reused object matches only on kind, type, weapons and starting condition; its
            // position, heading and other fields come from the new placement here.
            sceneObject.Placement = placement;
            // Reuse does not compare sides, so a side change keeps the object and only sets its
            // side here.
            sceneObject.Object.Side = placement.Side;
            // Runs after the placement is set, because it reads the object's placement.
            Stand(sceneObject, plan.Asleep(planned.Group));
        }

        // Fires while the index still holds these objects, before the reload drops them.
        foreach (var placed in _index.Objects.Where(placed => !placedNow.Contains(placed)))
        {
            Removed?.Invoke(placed);
        }

        // The index is reloaded first because the picker, overlay, outliner and reselection all
        // read it.
        _index.Reload(plan, built);
        _picker.Rebuild(_index.Objects);
        _overlay.Rebuild();
        _outliner.Recheck();
        foreach (var placed in _index.Objects.Where(placed => !before.Contains(placed)))
        {
            Added?.Invoke(placed);
        }

        Reselect();
        Rebuilt?.Invoke();
    }

    /// <summary>
    /// Brings the placed objects and the overlay in line with a candidate layout while a
    /// gesture is under way, without touching the document.
    /// </summary>
    public void Preview(PlacementOverrides overrides)
    {
        // Only objects already built are moved; nothing is built or dropped, and the document is
        // left unchanged.
        var plan = LayoutPlacement.Place(_source.Layout, _tables, overrides);
        foreach (var planned in plan.Objects)
        {
            var placed = _index.ObjectOf(planned.Key);
            if (placed is null)
            {
                continue;
            }

            var place = planned.Place;
            // Only the placement fields are changed; kind, type and weapons stay as they were
            // built.
            placed.Placement = placed.Placement with
            {
                Position = place.Position,
                Heading = place.Heading,
                FormationOffset = place.FormationOffset,
                FlyerFormationOffset = place.FlyerFormationOffset,
                GroundPoint = place.GroundPoint,
            };
            Stand(placed, plan.Asleep(planned.Group));
        }

        // The picker already took each move through Place, so only the index and overlay are
        // replanned here.
        _index.Replan(plan);
        _overlay.Replan();
    }

    /// <summary>
    /// Moves a built object to a position and heading, in the scene and in the picker.
    /// </summary>
    public void Place(SceneObject sceneObject, Vec3i position, int heading)
    {
        sceneObject.Object.Position = position;
        sceneObject.Object.Face(heading);
        _picker.Move(sceneObject);
        Moved?.Invoke(sceneObject);
    }

    /// <summary>
    /// Settles an object on the ground at its placement, and moves it there where that differs
    /// from where it stands or how it faces.
    /// </summary>
    private void Stand(SceneObject placed, bool asleep)
    {
        var placement = placed.Placement;
        var settled = GroundStanding.Settled(
            _terrain, placed.Object, MissionScene.SpawnPosition(_terrain, placed.Object, placement), asleep);
        // Place is called, and Moved fires, only when the settled position or the heading differs.
        if (settled != placed.Object.Position || placement.Heading != placed.Object.Heading)
        {
            Place(placed, settled, placement.Heading);
        }
    }

    /// <summary>
    /// An object already built for a key, not yet placed in this sync and built the same way,
    /// taken again rather than rebuilt, or <c>null</c> when there is none.
    /// </summary>
    private SceneObject? Reuse(ObjectKey key, MissionPlacement placement,
        HashSet<SceneObject> placedNow)
    {
        if (!_built.TryGetValue(key, out var objects))
        {
            return null;
        }

        // Side and position are not compared; the caller sets them after reuse.
        var reused = objects.Find(built =>
            !placedNow.Contains(built) &&
            built.Placement.Kind == placement.Kind &&
            built.Placement.TypeIndex == placement.TypeIndex &&
            built.Placement.TypeName == placement.TypeName &&
            built.Placement.WeaponRefs.SequenceEqual(placement.WeaponRefs) &&
            built.Placement.WeaponSecondary.SequenceEqual(placement.WeaponSecondary) &&
            built.Placement.StartingCondition == placement.StartingCondition);
        if (reused is not null)
        {
            // Moving the reused object to the front keeps each list ordered most recent first.
            objects.Remove(reused);
            objects.Insert(0, reused);
        }

        return reused;
    }

    /// <summary>
    /// Builds a new object for a key, or <c>null</c> when the scene cannot build the placement.
    /// </summary>
    private SceneObject? Build(ObjectKey key, MissionPlacement placement)
    {
        var sceneObject = _scene.CreateObject(placement);
        if (sceneObject is null)
        {
            return null;
        }

        if (!_built.TryGetValue(key, out var objects))
        {
            _built[key] = objects = [];
        }

        // Built objects are never removed from the lists, so one that is no longer placed can be
        // taken again later.
        objects.Insert(0, sceneObject);
        return sceneObject;
    }

    /// <summary>
    /// Keeps the selection where it still names something: an object that is still placed, a
    /// waypoint still on its route (otherwise the route), anything else still in the file;
    /// otherwise clears it.
    /// </summary>
    private void Reselect()
    {
        // A waypoint beyond its route's last point, or on a route the index lacks, becomes -1,
        // which selects the whole route. For example, waypoint 5 on a route of 3 points becomes
        // -1. A route selection with a negative waypoint falls to the general in-file case.
        _selection.Current = _selection.Current switch
        {
            ObjectSelection { } object_ => _index.ObjectOf(object_) is not null ? object_ : null,
            RouteSelection { Waypoint: >= 0 } @selected when EditorSelection.InFile(_source.Mission, @selected) =>
                @selected with
                {
                    Waypoint = @selected.Waypoint < _index.Route(@selected.Guid)?.Points.Count
                        ? @selected.Waypoint
                        : -1,
                },
            { } when EditorSelection.InFile(_source.Mission, _selection.Current) => _selection.Current,
            _ => null,
        };
    }
}

/// <summary>
/// An edit to a mission's records, undone and redone through the sync.
/// </summary>
internal sealed record RecordsEdit(SceneSync Sync, MsnEdit Change) : IEditorEdit
{
    public void Undo() => Sync.Undo(Change);

    public void Redo() => Sync.Redo(Change);
}
