using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Trigger areas: the circle or box an action's conditions test a HERC against.
///
/// <para>A box is two corner points; a circle is a centre point and a radius, stored in tens of feet. An area an
/// action still names cannot be deleted.</para>
/// </summary>
public static class TriggerAreaEditing
{
    /// <summary>A box: paired with <see cref="Circle"/>.</summary>
    public const short Box = 0;

    /// <summary>A circle about its point: paired with <see cref="Box"/>.</summary>
    public const short Circle = 1;

    /// <summary>Feet per stored unit of a circle's radius.</summary>
    public const int RadiusScale = 10;

    /// <summary>The trigger area roster.</summary>
    private const int AreaRow = 9;

    /// <summary>The action rows the editor names a trigger area from; referencing ones block a deletion.</summary>
    private const int ActionRow = 10;

    /// <summary>The radius a circle rests at, rounded to the nearest stored unit, always at least one.</summary>
    public static short StoredRadius(int radius) =>
        (short)Math.Clamp((Math.Max(radius, 0) + RadiusScale / 2L) / RadiusScale, 1L, short.MaxValue);

    /// <summary>A circle's radius, in feet.</summary>
    public static int Radius(short stored) => stored * RadiusScale;

    /// <summary>Whether a shape is a box.</summary>
    public static bool IsBox(short shape) => shape == Box;

    /// <summary>
    /// A box between two corners, in world feet. Corners that share an x or a y have nothing to box; that is refused.
    /// </summary>
    public static MsnEdit CreateBox(MissionDocument document, (int X, int Y) corner, (int X, int Y) opposite, out short area)
    {
        // A shared x gives no width and a shared y gives no depth.
        if (corner.X == opposite.X || corner.Y == opposite.Y)
        {
            throw new InvalidOperationException("A box needs width and depth.");
        }

        var created = (short)-1;
        var edit = document.Change(() =>
        {
            // Both corners are appended first so the area record can name them; the points and the
            // area undo together.
            var first = RouteEditing.AppendPoint(document, corner);
            var second = RouteEditing.AppendPoint(document, opposite);
            created = Append(document, Box, first, second);
        });
        area = created;
        return edit;
    }

    /// <summary>A circle about a world-feet centre, of <paramref name="radius"/> feet.</summary>
    public static MsnEdit CreateCircle(MissionDocument document, (int X, int Y) centre, int radius, out short area)
    {
        // Zero or less is refused here, even though StoredRadius would raise it to one unit.
        if (radius <= 0)
        {
            throw new InvalidOperationException("A circle needs a radius.");
        }

        var created = (short)-1;
        var edit = document.Change(() =>
        {
            var point = RouteEditing.AppendPoint(document, centre);
            // Example: 125 feet stores (125 + 5) / 10 = 13 units, so the circle reads back as 130
            // feet.
            created = Append(document, Circle, point, StoredRadius(radius));
        });
        area = created;
        return edit;
    }

    /// <summary>
    /// Switches a box or a circle to the other shape: a circle becomes the box its radius spans each way about its
    /// centre, a box the circle about its middle that reaches its farther side. Points left behind are dropped.
    /// </summary>
    public static MsnEdit SetShape(MissionDocument document, short area, short shape)
    {
        var record = document.AreaRecord(area);
        var toBox = IsBox(shape);
        // Asking for the shape it already has is refused, so no points are rewritten.
        if (IsBox(record.Shape) == toBox)
        {
            throw new InvalidOperationException(toBox ? "It is a box already." : "It is a circle already.");
        }

        var point = record.PointRef;
        // This is the area's first point: a circle's centre or a box's first corner.
        var north = RouteEditing.Coordinates(document, point)
            ?? throw new InvalidOperationException("Its point is not in the mission.");
        if (toBox)
        {
            // Stored units turned to feet: 13 units span 130 feet each way from the centre.
            var radius = Radius(record.SecondPointOrRadius);
            return document.Change(() =>
            {
                // The first corner sits a radius below the centre on both axes; the area then
                // names the guid PlacePoint hands back.
                document.PlacePoint(point, 1, north.Item1 - radius, north.Item2 - radius, 0, out var first);
                var second = RouteEditing.AppendPoint(document, (north.Item1 + radius, north.Item2 + radius));
                document.SetArea(area, written =>
                {
                    written.Shape = Box;
                    written.PointRef = first;
                    written.SecondPointOrRadius = second;
                });
                // The old centre is passed in so it is dropped where nothing else still uses it.
                RouteEditing.RemoveLeftBehind(document, [point]);
            });
        }

        var opposite = record.SecondPointOrRadius;
        var corner = RouteEditing.Coordinates(document, opposite)
            ?? throw new InvalidOperationException("Its second corner is not in the mission.");
        // Summed as long so two large coordinates cannot overflow before the halving. Corners
        // (0,0) and (100,40) give (50,20).
        var middle = ((int)(((long)north.Item1 + corner.Item1) / 2), (int)(((long)north.Item2 + corner.Item2) / 2));
        // The larger of width and depth: 100 in the example, so the radius is 50 feet and stores
        // as 5 units.
        var across = Math.Max(Math.Abs((long)corner.Item1 - north.Item1), Math.Abs((long)corner.Item2 - north.Item2));
        // Capped to int first; StoredRadius then rounds it and clamps it into short range.
        var stored = StoredRadius((int)Math.Min(across / 2, int.MaxValue));
        return document.Change(() =>
        {
            document.PlacePoint(point, 1, middle.Item1, middle.Item2, 0, out var centre);
            document.SetArea(area, written =>
            {
                written.Shape = Circle;
                written.PointRef = centre;
                written.SecondPointOrRadius = stored;
            });
            RouteEditing.RemoveLeftBehind(document, [point, opposite]);
        });
    }

    /// <summary>Changes a circle's radius; a box's corners move by dragging them.</summary>
    public static MsnEdit SetRadius(MissionDocument document, short area, int radius)
    {
        // A box's second word is a point guid, not a radius.
        if (IsBox(document.AreaRecord(area).Shape))
        {
            throw new InvalidOperationException("A box has no radius.");
        }

        // Anything under 5 feet, negatives included, rounds to 0 and is raised to the one-unit
        // minimum.
        var stored = StoredRadius(radius);
        return document.SetArea(area, written => written.SecondPointOrRadius = stored);
    }

    /// <summary>The actions whose conditions name a trigger area.</summary>
    public static IReadOnlyList<MsnRecordId> Namers(MissionDocument document, short area)
    {
        var named = new List<MsnRecordId>();
        // -1 names no area, so actions holding -1 in their area places are never listed.
        if (area == -1)
        {
            return named;
        }

        var triggers = document.Mission.Actions ?? [];
        // An action's index in the array is taken as its guid.
        for (var guid = 0; guid < triggers.Length; guid++)
        {
            if (triggers[guid].AreaRefs.Contains(area))
            {
                named.Add(new MsnRecordId(ActionRow, guid));
            }
        }

        return named;
    }

    /// <summary>Deletes a trigger area no action still names; a circle's point and a box's two corners are dropped where left behind.</summary>
    public static MsnEdit Delete(MissionDocument document, short area)
    {
        var named = Namers(document, area);
        if (named.Count > 0)
        {
            throw new InvalidOperationException(
                "Trigger area " + area + " is referenced by a trigger.");
        }

        // The points are gathered before the change removes the record. Only a box's second word
        // is a point; a circle's is a radius.
        var points = (document.Mission.TriggerAreas ?? [])
            .Where(record => record.GUID == area)
            .SelectMany(areaRecord => IsBox(areaRecord.Shape)
                ? new short[] { areaRecord.PointRef, areaRecord.SecondPointOrRadius }
                : new short[] { areaRecord.PointRef })
            .ToList();
        return document.Change(() =>
        {
            // The area goes first, so its points are no longer named when the left-behind check
            // runs.
            document.Remove(AreaRow, area);
            RouteEditing.RemoveLeftBehind(document, points);
        });
    }

    /// <summary>Adds a trigger-area record on <paramref name="point"/> and <paramref name="secondOrRadius"/>.</summary>
    private static short Append(MissionDocument document, short shape, short point, short secondOrRadius)
    {
        // A new area has no condition; both leading words are -1.
        document.Append(
            AreaRow,
            new TriggerArea12 { ConditionRef = -1, Unk04 = -1, Shape = shape, PointRef = point, SecondPointOrRadius = secondOrRadius },
            out var guid);
        return guid;
    }
}
