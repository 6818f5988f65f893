// Stands in for the engine's base pad: real work, laid where LayoutPlacement places a pad's lead structure.
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>A base pad: where it is anchored (its lead structure's place), its layout, and the group
/// (by position in the mission) that lays it.</summary>
public sealed record MissionBasePad(Vec3i Anchor, BasePadLayout Layout, int Group);
