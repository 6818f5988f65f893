// Stands in for the engine's trigger area (real: the area as the engine tests units against it).
using Brirator.Engine.Numerics;

namespace Brirator.Engine.World;

/// <summary>A trigger area: its shape, its corners (a circle's centre twice), its radius, and the height
/// it reaches (-1 without limit).</summary>
public sealed record MissionTriggerArea(int Shape, Vec3i A, Vec3i B, int Radius, int Height);
