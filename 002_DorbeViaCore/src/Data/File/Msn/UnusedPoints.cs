using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Map points nothing uses: no record names them, no random table picks them and no summing point refers to them.
/// Points on the field's edge are skipped unless asked for.
/// </summary>
public static class UnusedPoints
{
    /// <summary>The map point roster.</summary>
    private const int PointRow = 6;

    /// <summary>The guids of the points nothing uses, in roster order; <paramref name="edges"/> keeps the edge too.</summary>
    /// <remarks>A point at the least or greatest x or y of all points is on the edge.</remarks>
    public static IReadOnlyList<short> Find(MissionDocument document, bool edges = false)
    {
        var points = document.Layout.Entries<MapPoint22>();
        if (points.Count == 0)
        {
            // No points leaves nothing to find, and Min and Max would throw on an empty sequence.
            return [];
        }

        // The edge is found by coordinate.
        var minX = points.Min(entry => entry.Fields.X);
        // The extremes are taken over all points, used or not, so one used point can put unused
        // ones on the edge.
        var maxX = points.Max(entry => entry.Fields.X);
        var minY = points.Min(entry => entry.Fields.Y);
        var maxY = points.Max(entry => entry.Fields.Y);
        var records = document.Mission.Points ?? [];
        // A summing point holds point guids in its X and Y, so a point named there through either
        // coordinate counts as used.
        return points
            .Where(entry => edges || (entry.Fields.X != minX && entry.Fields.X != maxX
                && entry.Fields.Y != minY && entry.Fields.Y != maxY))
            .Select(entry => entry.Guid)
            .Where(point => document.CountPointRefs(point) == 0
                && records.Where(record => record.GUID == point).All(record => record.RandomTableKey == -1)
                && !records.Any(record => record.SumFlag != 0 && ((short)record.X == point || (short)record.Y == point)))
            .ToList();
    }

    /// <summary>Deletes them all in one undoable step.</summary>
    public static MsnEdit Remove(MissionDocument document, bool edges = false)
    {
        // The list is fixed before the change, so removals inside it do not alter what is removed.
        var unused = Find(document, edges);
        if (unused.Count == 0)
        {
            // An empty list is refused, so no empty undo step is recorded.
            throw new InvalidOperationException("No position is unused.");
        }

        return document.Change(() =>
        {
            foreach (var point in unused)
            {
                document.Remove(PointRow, point);
            }
        });
    }
}
