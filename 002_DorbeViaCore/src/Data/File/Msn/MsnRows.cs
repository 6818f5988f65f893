/*
 * Maps the mission file's rows 1 to 17 to the matching arrays on MissionFile so they can be read
 * or replaced, and copies or compares their records. Find and Get turn a row number into its
 * array, and Get throws when that array is null. Set casts the array to the row's element type and
 * writes it back. Copy duplicates a row item by item through CopyRecord, which makes a shallow
 * clone and then swaps in fresh short[] and CounterPair[] arrays. SameRecord compares the same
 * writable properties, matching those two array kinds element by element.
 */
using System;
using System.Linq;
using System.Reflection;
using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Reads and rebuilds one record row on the mission file.
/// </summary>
internal static class MsnRows
{
    /// <summary>
    /// The record type's shallow copier.
    /// </summary>
    private static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone",
        BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// The records of a row.
    /// </summary>
    public static Array Get(MissionFile file, int row)
        => Find(file, row) is { } records
        ? records
        : throw new InvalidOperationException($"The mission file has no row {row}.");

    /// <summary>
    /// The records of a row, or nothing where the row is not present.
    /// </summary>
    public static Array? Find(MissionFile file, int row) => row switch
    {
        1 => file.Conditions,
        2 => file.SettingsPatches,
        3 => file.MovieChoices,
        4 => file.Texts,
        5 => file.DebriefBytes,
        6 => file.Points,
        7 => file.Headings,
        8 => file.WaypointGroups,
        9 => file.TriggerAreas,
        10 => file.Actions,
        11 => file.ActionTimers,
        12 => file.Mechs,
        13 => file.Flyers,
        14 => file.Bases,
        15 => file.Orders,
        16 => file.Groups,
        17 => file.Objectives,
        _ => throw new ArgumentOutOfRangeException(nameof(row), row, "The mission file has rows 1 to 17.")
    };

    /// <summary>
    /// Replaces the records of a row.
    /// </summary>
    public static void Set(MissionFile file, int row, Array records)
    {
        // An unknown row throws ArgumentOutOfRangeException; an array of the wrong type for the
        // row throws InvalidCastException from the cast, for example MapPoint22[] passed for row
        // 7.
        switch (row)
        {
            case 1: file.Conditions = (MissionCondition14[]) records; break;
            case 2: file.SettingsPatches = (MissionSettingsPatch[]) records; break;
            case 3: file.MovieChoices = (MovieChoice8[]) records; break;
            case 4: file.Texts = (MissionText144[]) records; break;
            // Row 5 holds raw bytes rather than records, which is why Copy has its own byte[]
            // path.
            case 5: file.DebriefBytes = (byte[]) records; break;
            case 6: file.Points = (MapPoint22[]) records; break;
            case 7: file.Headings = (Heading10[]) records; break;
            case 8: file.WaypointGroups = (WaypointGroup[]) records; break;
            case 9: file.TriggerAreas = (TriggerArea12[]) records; break;
            case 10: file.Actions = (MissionAction82[]) records; break;
            case 11: file.ActionTimers = (ActionTimer30[]) records; break;
            case 12: file.Mechs = (MechRosterEntry144[]) records; break;
            case 13: file.Flyers = (FlyerRosterEntry102[]) records; break;
            case 14: file.Bases = (BaseRosterEntry62[]) records; break;
            case 15: file.Orders = (MissionOrder22[]) records; break;
            case 16: file.Groups = (MissionGroup164[]) records; break;
            case 17: file.Objectives = (MissionObjective58[]) records; break;
            default: throw new ArgumentOutOfRangeException(nameof(row), row, "The mission file has rows 1 to 17.");
        }
    }

    /// <summary>
    /// Makes an independent copy of a rider's text entries.
    /// </summary>
    public static MissionStringFile.StringEntry[]? CopyText(MissionStringFile.StringEntry[]? entries)
        => entries is null ? null : Array.ConvertAll(entries, entry => new MissionStringFile.StringEntry
        {
            Guid = entry.Guid,
            ConditionRef = entry.ConditionRef,
            ParentRef = entry.ParentRef,
            Len = entry.Len,
            Val = entry.Val
        });

    /// <summary>
    /// Makes an independent copy of the rows' records.
    /// </summary>
    public static Array Copy(Array records)
    {
        // Bytes are values, so a plain Clone already gives an independent row.
        if (records is byte[] bytes)
        {
            return (byte[]) bytes.Clone();
        }

        // The copy keeps the source's element type, so Set's cast, for example to
        // MissionAction82[], still succeeds.
        var copy = Array.CreateInstance(records.GetType().GetElementType()!, records.Length);
        for (var i = 0; i < records.Length; i++)
        {
            // A null slot stays null instead of reaching CopyRecord.
            object? record = records.GetValue(i);
            copy.SetValue(record is null ? null : CopyRecord(record), i);
        }

        return copy;
    }

    /// <summary>
    /// Makes an independent copy of a record.
    /// </summary>
    public static object? CopyRecord(object record)
    {
        // MemberwiseClone is protected, so it is reached through reflection; it copies every
        // field, and arrays stay shared with the source until they are replaced below.
        var copy = ShallowCopy.Invoke(record, null)!;
        foreach (PropertyInfo property in record.GetType().GetProperties())
        {
            // A read-only property cannot be set, so any array behind one stays shared with the
            // source.
            if (!property.CanWrite)
            {
                continue;
            }

            // Only properties declared exactly as short[] are cloned; a null array keeps the null
            // it got from the shallow copy.
            if (property.PropertyType == typeof(short[]) && property.GetValue(record) is short[] shorts)
            {
                property.SetValue(copy, shorts.Clone());
            }
            else if (property.PropertyType == typeof(CounterPair[]) && property.GetValue(record) is CounterPair[] pairs)
            {
                // Each pair is rebuilt from CounterRef and Op, so only those two members carry
                // over into the copy.
                property.SetValue(copy, Array.ConvertAll(pairs, pair => new CounterPair { CounterRef = pair.CounterRef, Op = pair.Op }));
            }
        }

        return copy;
    }

    /// <summary>
    /// Whether two records are the same value.
    /// </summary>
    public static bool SameRecord(object a, object b)
    {
        // Records of different runtime types never match, even when every property they share is
        // equal.
        if (a.GetType() != b.GetType())
        {
            return false;
        }

        // Only writable properties count, the same ones CopyRecord handles; a difference in a
        // read-only property does not make two records unequal.
        return a.GetType().GetProperties().Where(property => property.CanWrite).All(property =>
        {
            object? va = property.GetValue(a), vb = property.GetValue(b);
            // Two null arrays fall through to Equals and match, but a null short[] and an empty
            // one do not; any other reference-typed property is compared by its own Equals.
            return va is short[] x && vb is short[] y
                ? x.AsSpan().SequenceEqual(y)
                : va is CounterPair[] p && vb is CounterPair[] q
                ? p.Length == q.Length && p.Zip(q).All(pair => pair.First.CounterRef == pair.Second.CounterRef && pair.First.Op == pair.Second.Op)
                : Equals(va, vb);
        });
    }
}
