// Stands in for the engine's member placement: real work, built by MissionPlacementRules.
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>Where one member of a group stands and faces: the point it forms on, its formation offset
/// from there turned with the group (a flyer's apart), and the position that gives.</summary>
public sealed record MissionMemberPlace(
    Vec3i Position, int Heading, Vec3i GroundPoint, Vec3i? FormationOffset, Vec3i? FlyerFormationOffset);
