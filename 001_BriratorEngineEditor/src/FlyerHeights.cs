/*
 * Finds every flyer's starting map point, from roster entries and flight groups, and lets a caller
 * read those positions and shift or raise them. Read resolves the collected points to their stored
 * fields, skipping any without a record. Raise writes each adjusted position back through the
 * mission document, counting successes and gathering failure messages.
 */
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Numerics;
using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

internal sealed class FlyerHeights
{
    private readonly MissionDocument _source;
    private readonly MissionIndex _index;

    public FlyerHeights(MissionDocument source, MissionIndex index)
    {
        _source = source;
        _index = index;
    }

    /// <summary>Every flyer's starting point.</summary>
    public IReadOnlyList<FlyerPosition> Read() => Points()
        .Select(point => (Point: point, Fields: _source.Layout.Entry<MapPoint22>(point)?.Fields))
        .Where(flyer => flyer.Fields is not null)
        .Select(flyer => new FlyerPosition(flyer.Point, flyer.Fields.X, flyer.Fields.Y, flyer.Fields.Z))
        .ToList();

    /// <returns>How many positions were changed.</returns>
    public int Raise(IEnumerable<FlyerPosition> positions, int east, int north,
        Func<FlyerPosition, int> rise, List<string> skipped)
    {
        int raised = 0;

        foreach (FlyerPosition position in positions)
        {
            // rise decides each flyer's change; a zero change leaves the flyer untouched, its east
            // and north shift included.
            int change = rise(position);
            if (change == 0)
            {
                continue;
            }

            // A height of 0 is treated as 5000 before the change is added: Z 0 with change 200
            // becomes 5200.
            int z = (position.Z == 0 ? 5000 : position.Z) + change;

            try
            {
                // X and Y move by east and north; a height that lands on exactly 0 is written as 1
                // instead.
                _source.SetPoint(position.Point, position.X + east, position.Y + north,
                    z == 0 ? 1 : z);
                raised++;
            }
            catch (InvalidOperationException exception)
            {
                // A point that cannot be set is recorded and skipped, so the remaining flyers are
                // still raised.
                skipped.Add(exception.Message);
            }
        }

        return raised;
    }

    /// <summary>The starting points asked for by the roster and by flights.</summary>
    private HashSet<short> Points()
    {
        var points = new HashSet<short>();

        foreach (LayoutEntry<FlyerRosterEntry102> entry in _source.Layout.Entries<FlyerRosterEntry102>())
        {
            // -1 marks a roster entry without a starting point.
            if (entry.Fields.PositionRef != -1)
            {
                points.Add(entry.Fields.PositionRef);
            }
        }

        foreach (PlannedGroup group in _index.Groups.Where(group => group.Kind == MissionUnitKind.Flight))
        {
            // A flight with its own point uses only that; otherwise all its start points are
            // taken, and the set drops any point named more than once.
            if (group.OwnPoint != -1)
            {
                points.Add(group.OwnPoint);
            }
            else
            {
                points.UnionWith(group.StartPoints);
            }
        }

        return points;
    }
}

/// <summary>A flyer and where it starts.</summary>
/// <param name="Point">The map point its starting position is written to.</param>
/// <param name="X">Map units east.</param>
/// <param name="Y">Map units north.</param>
/// <param name="Z">Its height.</param>
internal readonly record struct FlyerPosition(short Point, int X, int Y, int Z);
