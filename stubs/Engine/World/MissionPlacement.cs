// Stands in for the engine's unit placement: real work, the record an object is built and stood from.
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>What the engine builds one unit of a mission from: its kind and type, where it stands and
/// faces, its weapons, side, orders' settings, formation and starting condition (health in percent).</summary>
public sealed record MissionPlacement(
    MissionUnitKind Kind, int TypeIndex, string? TypeName, int Group, int Slot, Vec3i Position, int Heading,
    IReadOnlyList<short> WeaponRefs, IReadOnlyList<short> WeaponSecondary, bool Squad, int CrossedOn, MissionSide Side,
    short AiCruiseSpeed, bool AiRadarActive, Vec3i? FormationOffset, Vec3i? FlyerFormationOffset, int DeployAt, int UrgentAt,
    short StartingCondition, OutOfActionReport? OutOfAction, short[]? Ammo, Vec3i? GroundPoint);
