using DorbeVia.Core.Data.File.Msn;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// What the words of a record are about, judged from the row they are in and the word number.
/// It says nothing about the condition variations the mission designer used on those words.
/// </summary>
public static class RecordAspects
{
    /// <summary>
    /// Every aspect the words belong to once, ordered.
    /// </summary>
    public static IReadOnlyList<RecordAspect> Of(int row, IEnumerable<int> words)
    {
        // Distinct keeps each aspect once however many words map to it, and Order sorts by the
        // enum's values, not by word number. No words give an empty list.
        return words.Select(word => Of(row, word)).Distinct().Order().ToList();
    }

    /// <summary>
    /// The aspect of one word, from the struct the row holds.
    /// </summary>
    public static RecordAspect Of(int row, int word) => row switch
    {
        12 => Herc(word),
        13 => Flyer(word),
        14 => Structure(word),
        15 => Order(word),
        16 => Group(word),
        _ => RecordAspect.Other
    };

    /// <summary>
    /// The range is half-open: In(word, 25, 10) holds for 25 to 34, so 35 falls through to its own
    /// arm.
    /// </summary>
    private static bool In(int word, int first, int count) => word >= first && word < first + count;

    /// <summary>
    /// Words between the listed ranges, such as 37 and 68, are Other.
    /// </summary>
    private static RecordAspect Herc(int word) => word switch
    {
        4 => RecordAspect.Radar,
        5 => RecordAspect.Speed,
        24 => RecordAspect.Type,
        _ when In(word, 25, 10) => RecordAspect.Weapons,
        35 => RecordAspect.Position,
        36 => RecordAspect.Heading,
        _ when In(word, 38, 20) => RecordAspect.OutOfFightWrites,
        _ when In(word, 58, 10) => RecordAspect.Guidance,
        69 or 70 => RecordAspect.FiredTriggers,
        71 => RecordAspect.StartingCondition,
        _ => RecordAspect.Other
    };

    private static RecordAspect Flyer(int word) => word switch
    {
        24 => RecordAspect.Position,
        25 => RecordAspect.Heading,
        26 => RecordAspect.Type,
        _ when In(word, 28, 20) => RecordAspect.OutOfFightWrites,
        48 or 49 => RecordAspect.FiredTriggers,
        _ => RecordAspect.Other
    };

    private static RecordAspect Structure(int word) => word switch
    {
        4 => RecordAspect.Type,
        5 => RecordAspect.Position,
        6 => RecordAspect.Heading,
        _ when In(word, 8, 20) => RecordAspect.OutOfFightWrites,
        28 or 29 => RecordAspect.FiredTriggers,
        30 => RecordAspect.StartingCondition,
        _ => RecordAspect.Other
    };

    private static RecordAspect Order(int word) => word switch
    {
        4 => RecordAspect.OrderKind,
        7 => RecordAspect.Route,
        8 or 9 => RecordAspect.Target,
        10 => RecordAspect.EndsOn,
        _ => RecordAspect.Other
    };

    /// <summary>
    /// Members come from word 23 and from words 28 to 47. The ten order words 48 to 57 match the
    /// ten slots, 0 to 9, that an order target may name.
    /// </summary>
    private static RecordAspect Group(int word) => word switch
    {
        3 => RecordAspect.BasePad,
        23 => RecordAspect.Members,
        24 => RecordAspect.Formation,
        25 => RecordAspect.Position,
        26 => RecordAspect.Heading,
        27 => RecordAspect.Route,
        _ when In(word, 28, 20) => RecordAspect.Members,
        _ when In(word, 48, 10) => RecordAspect.Orders,
        58 => RecordAspect.Team,
        59 => RecordAspect.WaitsOn,
        _ when In(word, 61, 20) => RecordAspect.OutOfFightWrites,
        _ => RecordAspect.Other
    };
}
