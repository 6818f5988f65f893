/*
 * Stores strings in groups of entries, each pairing text with attribute bytes; lookups give an
 * empty group or null text for out-of-range indices instead of throwing.
 */
using System.Collections.Generic;

namespace DorbeVia.Core.Data.File;

public class StringFile
{
    public StringFile.Entry[][] Groups { get; set; } = [];

    public int GroupCount => Groups.Length;

    public IReadOnlyList<StringFile.Entry> Group(int index)
    {
        return index >= 0 && index < Groups.Length ? Groups[index] : [];
    }

    public string Text(int group, int index)
    {
        var items = Group(group);
        return index >= 0 && index < items.Count ? items[index].Text : null;
    }

    public readonly record struct Entry(string Text, byte[] Attributes);
}
