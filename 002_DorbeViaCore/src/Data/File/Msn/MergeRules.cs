namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A run of words the save-game merge overlays, and the value a word in it holds when unset.
/// </summary>
public readonly record struct OverlaySpan(int First, int Count, short Unset);

/// <summary>
/// A run of words the merge copies from the donor record when it names its row.
/// </summary>
public readonly record struct CopySpan(int First, int Count);

/// <summary>
/// Which rows the save-game merge replaces in full, and which rows it overlays a run of
/// words into.
/// </summary>
public static class MergeRules
{
    public const int ConditionWord = 1;
    public const int RandomTableKeyWord = 2;
    public const int RouteListWord = 4;

    /// <summary>
    /// Whether the merge replaces the row in full: rows 3 and 6 to 9.
    /// </summary>
    public static bool Replaces(int row) => row is 3 or (>= 6 and <= 9);

    /// <summary>
    /// Only rows 0x0A to 0x10 have spans; rows replaced in full get none.
    /// </summary>
    public static IReadOnlyList<OverlaySpan> Overlay(int row) => row switch
    {
        0x0A => Actions,
        0x0B => Timers,
        0x0C => Hercs,
        0x0D => Flyers,
        0x0E => Bases,
        0x0F => Orders,
        0x10 => Groups,
        _ => Array.Empty<OverlaySpan>(),
    };

    /// <summary>
    /// The words the merge copies from the donor record rather than from the file's own
    /// entry when it names a row.
    /// </summary>
    public static IReadOnlyList<CopySpan> TemplateCopy(int row) => row switch
    {
        0x06 => [new CopySpan(5, 6)],
        0x07 => [new CopySpan(4, 1)],
        0x08 => [new CopySpan(4, 1)],
        0x0C => HercCopy,
        0x0D => FlyerCopy,
        0x0E => BaseCopy,
        0x0F => [new CopySpan(4, 7)],
        _ => Array.Empty<CopySpan>(),
    };

    /// <summary>
    /// The spans are scanned in list order, not word order. Row 0x0C word 60 falls in (58, 10) and
    /// gives 5. A row with no spans, or a word in a gap, throws.
    /// </summary>
    public static short Unset(int row, int word)
    {
        foreach (var span in Overlay(row))
            if (word >= span.First && word < span.First + span.Count) return span.Unset;
        throw new ArgumentOutOfRangeException(nameof(word), word, $"No overlay of row {row} covers word {word}.");
    }

    /// <summary>
    /// Word 13 is in no span.
    /// </summary>
    private static readonly OverlaySpan[] Actions =
    [
        new(3, 10, Unset: -1),
        new(14, 20, -1),
        new(34, 5, -1),
        new(39, 1, 0),
        new(40, 1, -1),
    ];

    private static readonly OverlaySpan[] Timers =
    [
        new(3, 1, Unset: -1),
        new(4, 1, 0),
        new(5, 10, -1),
    ];

    /// <summary>
    /// Word 37 is in no span, so Unset throws for it.
    /// </summary>
    private static readonly OverlaySpan[] Hercs =
    [
        new(4, 20, Unset: 0),
        new(25, 10, -1),
        new(58, 10, Unset: 5),
        new(24, 1, -1),
        new(35, 2, -1),
        new(38, 20, -1),
        new(68, 1, 2),
        new(69, 2, -1),
        new(71, 1, 100),
    ];

    private static readonly OverlaySpan[] Flyers =
    [
        new(4, 20, Unset: 0),
        new(24, 3, -1),
        new(28, 22, -1),
        new(50, 1, 100),
    ];

    private static readonly OverlaySpan[] Bases =
    [
        new(4, 3, Unset: -1),
        new(8, 22, -1),
        new(30, 1, 100),
    ];

    private static readonly OverlaySpan[] Orders =
    [
        new(4, 7, -1),
    ];

    /// <summary>
    /// Word 60 is in no span.
    /// </summary>
    private static readonly OverlaySpan[] Groups =
    [
        new(3, 20, Unset: 0),
        new(28, 30, -1),
        new(23, 5, -1),
        new(58, 2, -1),
        new(61, 21, -1),
    ];

    /// <summary>
    /// Rows 0x0C to 0x0F copy exactly the words they overlay, grouped differently. For example,
    /// (68, 4) covers words 68–71, which the overlay splits by unset value.
    /// </summary>
    private static readonly CopySpan[] HercCopy =
    [
        new(4, 20),
        new(25, 10),
        new(35, 2),
        new(24, 1),
        new(38, 20),
        new(58, 10),
        new(68, 4),
    ];

    private static readonly CopySpan[] FlyerCopy =
    [
        new(4, 23),
        new(28, 23),
    ];

    private static readonly CopySpan[] BaseCopy =
    [
        new(4, 3),
        new(8, 23),
    ];
}
