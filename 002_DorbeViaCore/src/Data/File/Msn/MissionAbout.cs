using System.Globalization;
using System.Text;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The optional .ABT mission description. Fields are read in any order up to the first blank line, and everything after it is free text, so the written
/// file keeps to the same shape: header fields, a blank line, then the description.
/// </summary>
public sealed record MissionAbout(string? Author, string? Description, string? Date, int? Version)
{
    public const string Extension = ".ABT";

    public const int MaxSize = 64 * 1024;

    public static MissionAbout Blank { get; } = new(null, null, null, null);

    public bool IsBlank => string.IsNullOrEmpty(Author) && string.IsNullOrEmpty(Description) && string.IsNullOrEmpty(Date) && Version is null;

    public static MissionAbout Parse(byte[] bytes)
    {
        // Bytes that are not valid UTF-8 decode to replacement characters instead of throwing.
        var lines = Clean(new UTF8Encoding(false, false).GetString(bytes)).Split('\n');
        string? author = null, date = null;
        int? version = null;
        var fieldsSeen = false;
        int index;

        // The header ends at the first line that is empty or only spaces. When there is none,
        // index reaches lines.Length and the description comes out null.
        for (index = 0; index < lines.Length && lines[index].Trim().Length > 0; index++)
        {
            var colon = lines[index].IndexOf(':');

            if (colon < 0)
            {
                continue;
            }

            var field = lines[index][..colon].Trim();
            var value = lines[index][(colon + 1)..].Trim();

            if (field.Equals("Author", StringComparison.OrdinalIgnoreCase))
            {
                // The first Author in the header wins and later ones are ignored, as with Date and
                // Version.
                author ??= value;
            }
            else if (field.Equals("Date", StringComparison.OrdinalIgnoreCase))
            {
                date ??= value;
            }
            else if (field.Equals("Version", StringComparison.OrdinalIgnoreCase) && !fieldsSeen)
            {
                fieldsSeen = true;
                // A Version that is not a plain integer, such as "1.2", leaves the version null. A
                // leading sign is allowed.
                version = int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
                    ? number : null;
            }
        }

        var description = string.Join('\n', lines.Skip(index + 1)).Trim();

        return new MissionAbout(author, string.IsNullOrEmpty(description) ? null : description, date, version);
    }

    public byte[] Write()
    {
        var text = new StringBuilder();
        Write(text, "Author", Author);
        Write(text, "Date", Date);
        Write(text, "Version", Version?.ToString(CultureInfo.InvariantCulture));
        // The blank line is always written, even with no description, so Parse never takes a
        // description line for a field.
        text.Append("\r\n");

        if (!string.IsNullOrWhiteSpace(Description))
        {
            text.Append(Description.Trim().ReplaceLineEndings("\r\n")).Append("\r\n");
        }

        return new UTF8Encoding(false).GetBytes(text.ToString());
    }

    // One line per field, left out when empty. Line breaks in the value become spaces, so a value cannot end the header early.
    private static void Write(StringBuilder text, string name, string? value)
    {
        var clean = value?.ReplaceLineEndings(" ").Trim() ?? "";

        if (clean.Length > 0)
        {
            text.Append(name).Append(": ").Append(clean).Append("\r\n");
        }
    }

    // Tabs become a space, and every other control character but the line break is dropped.
    private static string Clean(string text)
    {
        // A leading byte-order mark is dropped and every line ending becomes \n before the split.
        var unified = text.TrimStart('\uFEFF').ReplaceLineEndings("\n");
        var cleaned = new StringBuilder(unified.Length);

        foreach (var ch in unified)
        {
            if (ch == '\t')
            {
                cleaned.Append(' ');
            }
            else if (ch is '\n' || !char.IsControl(ch))
            {
                cleaned.Append(ch);
            }
        }

        return cleaned.ToString();
    }
}
