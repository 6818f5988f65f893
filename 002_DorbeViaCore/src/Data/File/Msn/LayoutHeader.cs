using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The fixed header of a mission layout.
/// </summary>
public sealed class LayoutHeader
{
    /// <summary>
    /// Which record supplies each header word: null where the first record supplies it.
    /// </summary>
    private readonly MsnRecordId?[] _setBy;

    /// <summary>
    /// The arrays are kept as given, so a caller that later writes into words or setBy changes this
    /// header too.
    /// </summary>
    internal LayoutHeader(
        IReadOnlyList<MsnRecordId> records,
        IReadOnlyList<MsnRecordId> baseRecords,
        short[] words,
        MsnRecordId?[] setBy,
        LayoutPresence presence,
        IReadOnlyList<LayoutHeaderVariation> variations)
    {
        Records = records;
        Base = baseRecords;
        Words = words;
        _setBy = setBy;
        Presence = presence;
        Variations = variations;
    }

    /// <summary>
    /// Every record in the file, in file order.
    /// </summary>
    public IReadOnlyList<MsnRecordId> Records { get; }

    /// <summary>
    /// The chain-base record set beneath the file's own records, in file order.
    /// </summary>
    public IReadOnlyList<MsnRecordId> Base { get; }

    public IReadOnlyList<short> Words { get; }

    public LayoutPresence Presence { get; }

    public IReadOnlyList<LayoutHeaderVariation> Variations { get; }

    /// <summary>
    /// The record that supplies <paramref name="word"/> — the file's first record when no
    /// other is recorded for it.
    /// </summary>
    public MsnRecordId Supplier(int word)
    {
        // The bounds come from setBy, not Words, so setBy's length is the header's word count
        // here.
        if (word < 0 || word >= _setBy.Length)
            throw new ArgumentOutOfRangeException(nameof(word), word, $"The header has {_setBy.Length} words.");
        // A null entry falls back to the first record, e.g. _setBy[3] == null gives Records[0];
        // that read throws when Records is empty.
        return _setBy[word] ?? Records[0];
    }
}

/// <summary>
/// A record whose fields disagree with the file's common value.
/// </summary>
public sealed record LayoutHeaderVariation(
    MsnRecordId Record,
    short Condition,
    IReadOnlyList<int> Words);
