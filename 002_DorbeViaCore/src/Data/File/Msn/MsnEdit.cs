namespace DorbeVia.Core.Data.File.Msn;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// An edit a document's actions have written: the rows it changed, before and after, and the
/// strings and extensions where it changed them.
/// </summary>
public sealed class MsnEdit
{
    /// <summary>
    /// Keyed by row and sorted, so WriteTo always sets rows in ascending order.
    /// </summary>
    private readonly SortedDictionary<int, (Array Before, Array After)> _rows;
    private readonly TextSides? _text;
    private readonly ExtensionSides? _extensions;

    internal MsnEdit(SortedDictionary<int, (Array Before, Array After)> rows,
        TextSides? text = null, ExtensionSides? extensions = null)
    {
        _rows = rows;
        _text = text;
        _extensions = extensions;
    }

    /// <summary>Each row this edit changed.</summary>
    public IEnumerable<int> Rows => _rows.Keys;

    /// <summary>Whether this edit's own actions wrote the strings order too.</summary>
    public bool ChangesText => _text is not null;

    /// <summary>
    /// One edit of these: the rows and the text content, before's of the first edit and after's of
    /// the last.
    /// </summary>
    public static MsnEdit Combine(IEnumerable<MsnEdit> edits)
    {
        SortedDictionary<int, (Array Before, Array After)> rows = new();
        TextSides? text = null;
        ExtensionSides? extensions = null;
        foreach (MsnEdit edit in edits)
        {
            foreach ((int row, (Array Before, Array After) pair) in edit._rows)
                rows[row] = rows.TryGetValue(row, out (Array Before, Array After) first)
                    ? (first.Before, pair.After)
                    : pair;
            if (edit._text is { } textChange)
                text = text is null ? textChange : new TextSides(text.Before, textChange.After);
            if (edit._extensions is { } extensionChange)
                extensions = extensions is null
                    ? extensionChange
                    : new ExtensionSides(extensions.Before, extensionChange.After);
        }
        return new MsnEdit(rows, text, extensions);
    }

    internal void WriteTo(MissionFile file, bool after)
    {
        foreach ((int row, (Array before, Array updated)) in _rows)
            MsnRows.Set(file, row, MsnRows.Copy(after ? updated : before));
        if (_extensions is not null) file.Extensions = after ? _extensions.After : _extensions.Before;
    }

    internal bool TextSide(bool after, out MissionStringFile.StringEntry[]? text)
    {
        // The text side is null when the edit never wrote the strings. A false return tells the
        // caller to leave them as they are.
        text = _text is null ? null : MsnRows.CopyText(after ? _text.After : _text.Before);
        return _text is not null;
    }
}
