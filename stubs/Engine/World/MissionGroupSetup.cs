// Stands in for the engine's group setup: real work, built by MissionPlacementRules.GroupSetup.
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>Where a group forms up: the point as the mission gives it, the point its formation stands on
/// (a pad's tile centre for a base that lays one), its heading (binary angle) and formation.</summary>
public sealed record MissionGroupSetup(
    Vec3i AuthoredPoint, Vec3i Point, MissionGroupPointSource PointSource, int Heading, short FormationId, bool PaintsGround);
