using System.Collections.Generic;
using Brirator.Engine.Numerics;

namespace Brirator.Engine.Editor;

/// <summary>
/// Per-entry position overrides a mission-placement analyzer can feed into the anchor decoder.
/// An analyzer that knows a planted object's absolute position can supply it keyed by that
/// object's per-object index. An analyzer only overrides when it actually has a better position
/// than the derived one.
/// </summary>
internal sealed record PlacementOverrides
{
    /// <summary>
    /// A single shared empty instance. <see cref="PlacementOverrides"/> is immutable, so callers
    /// can hand it back without allocating a fresh one per call.
    /// </summary>
    public static PlacementOverrides None { get; } = new();

    /// <summary>Absolute overriding positions by per-object index.</summary>
    public IReadOnlyDictionary<short, Vec3i> Points { get; init; } =
        new Dictionary<short, Vec3i>();

    /// <summary>
    /// An override for the active filter's group waypoint.
    /// </summary>
    public (short Group, Vec3i Point)? GroupPoint { get; init; }

    /// <summary>
    /// An override for one dynamic object, keyed by its stable identity so colliding record
    /// indices cannot cross-apply to a different unit.
    /// </summary>
    public (ObjectKey Key, Vec3i Point)? ObjectPoint { get; init; }

    /// <summary>
    /// Anchor overrides for the interior waypoints of one group's detached waypoint chain,
    /// together with the group's point. <c>null</c> = fully derived.
    /// </summary>
    public (short Group, IReadOnlyList<int> Anchors, Vec3i GroupPoint)? DetachedWaypoint { get; init; }

    /// <summary>
    /// Overrides one group's designated corner: the member base supplied by the analyzer and the
    /// resolved corner. <c>null</c> = fully derived.
    /// </summary>
    public (short Group, int Querent, Vec3i Corner)? DetachedCorner { get; init; }

    /// <summary>
    /// An operator's radius override for the active filter's group. <c>null</c> = the analyzer
    /// default.
    /// </summary>
    public (short Group, int Radius)? Radius { get; init; }
}
