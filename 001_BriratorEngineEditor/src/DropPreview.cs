using System.Collections.Generic;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.Terrain;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// The placement tools report which toolbox drag follows the cursor and where the ground is
/// under it. Each drag then keeps ghosts of its own, standing on the ground - one per building
/// of a base, or a single object's one.
/// </summary>
internal sealed class DropPreview
{
    private readonly EditorMission _mission;
    private readonly MissionDrawables _drawables;

    /// <summary>Which toolbox drag the ghosts are built for - its kind, its type and its side.</summary>
    private ToolboxDrag? _for;

    /// <summary>Whether the drawables are in the scene.</summary>
    private bool _shown;

    /// <summary>The ghosts being shown - one object for a single object, one per building of a
    /// base - and each one's place within the ghost of its type (its building's index, for a
    /// base).</summary>
    private readonly List<(SceneObject Object, int Building)> _ghosts = new();

    public DropPreview(EditorMission mission, MissionDrawables drawables)
    {
        _mission = mission;
        _drawables = drawables;
    }

    /// <summary>Re-evaluates the preview for this frame - the drag under the cursor, and, on
    /// terrain, the cell under it. On nothing to show, it hides.</summary>
    public void Update(ToolboxDrag? drag, Vec3i? ground)
    {
        if (drag != _for)
        {
            // Hide runs before the clear because it walks _ghosts to take the old ghosts out of
            // the scene. If the list were cleared first, those ghosts would stay drawn.
            Hide();
            _for = drag;
            _ghosts.Clear();

            if (drag is { } wanted)
            {
                Build(wanted);
            }
        }

        // Nothing was built, either because there is no drag or because no member got a ghost, so
        // there is nothing to place.
        if (_ghosts.Count == 0)
        {
            return;
        }

        // Off the terrain, the ghosts hide.
        if (ground is not { } cell)
        {
            Hide();
            return;
        }

        var terrain = _mission.Scene.World.Terrain;

        bool isBase = _for is { Kind: ToolboxKind.Base };

        // The base's places are worked out once per frame for the cursor cell. They are indexed by
        // template member, not by position in _ghosts.
        IReadOnlyList<MissionMemberPlace>? places =
            isBase ? _mission.Placer.BasePlaces(BaseTemplates.All[_for!.Value.TypeIndex], cell.X, cell.Y) : null;

        foreach ((SceneObject ghost, int building) in _ghosts)
        {
            // Where this member would go - the base's place for its buildings, the cell itself
            // for a single object.
            int x = places?[building].Position.X ?? cell.X;
            int y = places?[building].Position.Y ?? cell.Y;

            if (places is not null)
            {
                ghost.Object.Heading = places[building].Heading;
            }

            ghost.Object.Position = GroundStanding.Settled(
                terrain,
                ghost.Object,
                GroundStanding.Standing(terrain, ghost, x, y, 0),
                false);

            // The first frame on the terrain adds the ghosts, and later frames only move them.
            // Hide clears _shown, so leaving the terrain and coming back adds them again.
            if (_shown)
            {
                _drawables.Move(ghost);
            }
            else
            {
                _drawables.Add(ghost);
            }
        }

        _shown = true;
    }

    /// <summary>
    /// Builds the one or many ghosts of the drag - one per building of a base, the one object
    /// otherwise.
    /// </summary>
    private void Build(ToolboxDrag wanted)
    {
        // A base's buildings, one ghost each.
        if (wanted.Kind == ToolboxKind.Base)
        {
            IReadOnlyList<int> types = BaseTemplates.All[wanted.TypeIndex].Types;

            for (int member = 0; member < types.Count; member++)
            {
                // A member without a ghost is skipped, but the others keep their template index,
                // so they still line up with the base's places.
                if (_mission.Placer.Ghost(types[member], wanted.Side) is { } ghost)
                {
                    _ghosts.Add((ghost, member));
                }
            }

            return;
        }

        // Any kind other than these three takes its ghost from the placer.
        SceneObject? single = wanted.Kind switch
        {
            ToolboxKind.Herc => _mission.Hercs.Ghost(wanted.TypeIndex, wanted.Side),
            ToolboxKind.Flyer => _mission.Flyers.Ghost(wanted.TypeIndex, wanted.Side),
            ToolboxKind.Vehicle => _mission.Vehicles.Ghost(wanted.TypeIndex, wanted.Side),
            _ => _mission.Placer.Ghost(wanted.TypeIndex, wanted.Side),
        };

        if (single is not null)
        {
            _ghosts.Add((single, 0));
        }
    }

    /// <summary>Takes the drawables out of the scene.</summary>
    private void Hide()
    {
        if (_shown)
        {
            foreach ((SceneObject ghost, _) in _ghosts)
            {
                _drawables.Remove(ghost);
            }
        }

        _shown = false;
    }
}
