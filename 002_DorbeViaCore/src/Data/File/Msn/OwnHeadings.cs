using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The headings a mission file's records carry on rows 14 and 16, each naming a heading record on row 7.
/// </summary>
public static class OwnHeadings
{
    /// <summary>
    /// A heading on row 7 is named by its GUID from these rows; -1 in the field means none is
    /// named.
    /// </summary>
    private const int StructureRow = 14;
    /// <summary>
    /// Read only by WhyNoNone, to look up a group's first order; this row's headings are never
    /// edited here.
    /// </summary>
    private const int OrderRow = 15;
    private const int GroupRow = 16;
    private const int HeadingRow = 7;

    /// <summary>Whether <paramref name="row"/> may carry the last marked heading.</summary>
    public static bool Carries(int row) => row is StructureRow or GroupRow;

    /// <summary>
    /// The turn degrees for the record at <paramref name="guid"/> on <paramref name="row"/>, or null when
    /// it names no heading.
    /// </summary>
    public static short? Degrees(MissionDocument document, int row, short guid)
        => DegreesOf(document, Field(row).Get(Entry(document, row, guid).Fields));

    /// <summary>
    /// The variations that set this record's heading field, with the degrees each names: one per condition,
    /// the last variation for a condition deciding it, ordered as the conditions are first met.
    /// </summary>
    public static IReadOnlyList<HeadingOverride> Overrides(MissionDocument document, int row, short guid)
    {
        var field = Field(row);

        var overrides = new List<HeadingOverride>();
        // Only variations whose words include this field's word change the heading, so others are
        // skipped.
        foreach (var variation in Entry(document, row, guid).Variations.Where(v => v.Words.Contains(field.Word)))
        {
            var known = new HeadingOverride(variation.Condition, DegreesOf(document, field.Get(variation.Fields)));
            // A later variation for a condition already seen replaces the earlier one but keeps
            // its position, so the list stays ordered by first appearance.
            var existing = overrides.FindIndex(known => known.Condition == variation.Condition);
            if (existing >= 0)
            {
                overrides[existing] = known;
            }
            else
            {
                overrides.Add(known);
            }
        }
        return overrides;
    }

    /// <summary>
    /// Why <c>None</c> cannot be written for <paramref name="row"/> <paramref name="guid"/>, or null when
    /// it can: a group with no first order crashes reading the mission.
    /// </summary>
    public static string? WhyNoNone(MissionDocument document, int row, short guid)
        => row == GroupRow
            && Entry(document, row, guid).Fields is MissionGroup164 group
            && document.Layout.Entry(OrderRow, group.OrderRefs[0]) == null
            ? "It has no first order to take its heading from, and the mission crashes loading a group with neither."
            : null;

    /// <summary>
    /// Sets or clears the heading one record on <paramref name="row"/> carries. A heading of the record's
    /// own is rewritten in place; otherwise a shareable heading with the same turn is named, or a new one
    /// appended, so nothing else that shares a heading is edited. Clearing unsets the field and removes a
    /// heading the record owned alone.
    /// </summary>
    public static MsnEdit Set(MissionDocument document, int row, short guid, short? degrees)
    {
        var field = Field(row);
        var named = field.Get(Entry(document, row, guid).Fields);
        // Worked out before the change runs, so it reflects the record as it stood when the call
        // began.
        var ownsNamed = named != -1 && Private(document, named);
        // Refused before Change, so a refused clear leaves the document untouched.
        if (degrees == null && WhyNoNone(document, row, guid) is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }
        return document.Change(() =>
        {
            if (degrees is not { } value)
            {
                document.UnsetBaseField(field, guid);
                if (ownsNamed)
                {
                    document.Remove(HeadingRow, named);
                }
                return;
            }
            // C# % keeps the dividend's sign, so this maps any turn into 0..359: -90 gives 270,
            // and 725 gives 5. The sum stays in int, so no short value overflows.
            var turned = (short)((value % 360 + 360) % 360);
            if (ownsNamed)
            {
                document.RewriteEvery<Heading10>(HeadingRow, named, heading => heading.Degrees = turned);
                return;
            }
            // An existing heading with the same turn is reused; -1 means none was found.
            var shared = document.ShareableHeading(turned);
            if (shared == -1)
            {
                // The new heading has no condition or random table, so while only this record
                // names it, Private counts it as the record's own.
                document.Append(HeadingRow, new Heading10 { ConditionRef = -1, RandomTableKey = -1, Unk06 = -1, Degrees = turned }, out shared);
            }
            document.SetField(field, guid, shared);
        });
    }

    /// <summary>
    /// Whether <paramref name="heading"/> belongs to exactly one record and nothing else: a single heading
    /// record with no condition of its own, named by exactly one record. Anything else is shared, so
    /// editing it copies first.
    /// </summary>
    public static bool Private(MissionDocument document, short heading)
    {
        var records = document.Mission.Headings?.Where(record => record.GUID == heading).ToList();
        // This needs exactly one heading record with the GUID, carrying no condition and no random
        // table. A null Headings list fails the pattern and counts as shared.
        if (records is not [{ ConditionRef: -1, RandomTableKey: -1 }])
        {
            return false;
        }
        var mission = document.Mission;
        // The heading is private only when exactly one record across all four collections names
        // it.
        return (mission.Mechs ?? []).Count(record => record.HeadingRef == heading)
            + (mission.Flyers ?? []).Count(record => record.HeadingRef == heading)
            + (mission.Bases ?? []).Count(record => record.HeadingRef == heading)
            + (mission.Groups ?? []).Count(record => record.HeadingRef == heading) == 1;
    }

    /// <summary>
    /// Only rows 14 and 16 have a heading field; any other row throws.
    /// </summary>
    private static MsnField Field(int row) => row switch
    {
        StructureRow => MsnField.RosterHeading(StructureRow),
        GroupRow => MsnField.GroupHeading,
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, $"Rows {StructureRow} and {GroupRow} carry a heading edited here."),
    };

    /// <summary>
    /// If -1 is passed, or the named heading has no entry, this reads as no heading.
    /// </summary>
    private static short? DegreesOf(MissionDocument document, short heading)
        => heading == -1 ? null : document.Layout.Entry<Heading10>(heading)?.Fields?.Degrees;

    private static LayoutEntry Entry(MissionDocument document, int row, short guid)
        => document.Layout.Entry(row, guid)
            ?? throw new InvalidOperationException($"Row {row} has no record with GUID {guid}.");
}
