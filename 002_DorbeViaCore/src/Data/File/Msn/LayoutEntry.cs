using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A layout entry's fields in their object model, with each word's disc copy.
/// <see cref="Supplier"/> reads where a word's value came from.</summary>
public class LayoutEntry
{
    /// <summary>
    /// One supplier per word, indexed by word.
    /// </summary>
    private readonly WordSource[] _suppliers;

    internal LayoutEntry(
        int row, short guid,
        IReadOnlyList<MsnRecordId> records,
        IReadOnlyList<MsnRecordId> baseRecords,
        MapObject fields,
        WordSource[] suppliers,
        LayoutPresence presence,
        IReadOnlyList<LayoutVariation> variations)
    {
        Row = row;
        Guid = guid;
        Records = records;
        Base = baseRecords;
        Fields = fields;
        _suppliers = suppliers;
        Presence = presence;
        Variations = variations;
    }

    public int Row { get; }

    public short Guid { get; }

    /// <summary>Every distinct record these fields were read from or written to.</summary>
    public IReadOnlyList<MsnRecordId> Records { get; }

    /// <summary>The row's own record the entry was read from.</summary>
    public IReadOnlyList<MsnRecordId> Base { get; }

    /// <summary>
    /// The layout's object: its disc words mapped into model fields.
    /// </summary>
    public MapObject Fields { get; }

    /// <summary>Where the row's identifier came from when the loaded disc held more than one.</summary>
    public LayoutPresence Presence { get; }

    /// <summary>The layout's flag-gated objects over this guid, in file order.</summary>
    public IReadOnlyList<LayoutVariation> Variations { get; }

    /// <summary>The stream copy a word's supplier read it from: the value as written, and
    /// where it was written from.</summary>
    public WordSource Supplier(int word)
    {
        // For row 8, any word past 4 reads word 4's supplier. Word 9 reads supplier 4, while a
        // negative word still throws below.
        if (Row == 8) word = Math.Min(word, 4);
        // The bounds check comes after the row-8 clamp, so for row 8 only negatives and an array
        // of four or fewer words can fail.
        if (word < 0 || word >= _suppliers.Length)
            throw new ArgumentOutOfRangeException(nameof(word), word, $"A row-{Row} record has {_suppliers.Length} words.");
        return _suppliers[word];
    }
}

/// <summary>
/// A layout entry with a typed view
/// </summary>
/// <typeparam name="T">The model type of the entry's fields.</typeparam>
public sealed class LayoutEntry<T> : LayoutEntry
    where T : MapObject
{
    internal LayoutEntry(
        int row,
        short guid,
        IReadOnlyList<MsnRecordId> records,
        IReadOnlyList<MsnRecordId> baseRecords,
        T fields,
        WordSource[] suppliers,
        LayoutPresence presence,
        IReadOnlyList<LayoutVariation> variations)
        : base(row, guid, records, baseRecords, fields, suppliers, presence, variations)
    {
    }

    /// <summary>
    /// The cast always succeeds, because the constructor takes a T and the base stores it
    /// unchanged.
    /// </summary>
    public new T Fields => (T)base.Fields;
}

/// <summary>A flag-gated layout object over the entry's guid (see
/// <see cref="LayoutEntry.Variations"/>): <paramref name="Fields"/> is the overlay's own
/// object, its words at <paramref name="Words"/>, and its record.</summary>
/// <param name="Record">The record the overlay's words were read within.</param>
/// <param name="Condition">The condition the overlay's flag gates.</param>
/// <param name="Pick">How the record was chosen where the section holds more than one written
/// to the same guid.</param>
public sealed record LayoutVariation(
    MsnRecordId Record,
    short Condition,
    MapObject Fields,
    IReadOnlyList<int> Words,
    LayoutPick Pick);
