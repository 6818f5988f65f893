using System.Text;
using System.Text.RegularExpressions;

namespace Brirator.Engine.Editor;

/// <summary>
/// The subset of Markdown the user guide's source uses: headings with their
/// GitHub anchors (a return to an earlier section arrives as "-1", "-2",
/// ...), paragraphs, bulleted and numbered lists, code spans and fences.
/// Inline spans split at each emphasis or link boundary carry their own
/// styling, so this class knows nothing about fonts.
/// </summary>
internal sealed class MarkdownDocument
{
    /// <summary>
    /// Top-level blocks only; a quote holds its own blocks inside it.
    /// </summary>
    public IReadOnlyList<MarkdownBlock> Blocks { get; }

    /// <summary>Every heading, in contents order, with its anchor.</summary>
    public IReadOnlyList<MarkdownHeading> Headings { get; }

    private MarkdownDocument(IReadOnlyList<MarkdownBlock> blocks)
    {
        Blocks = blocks;
        // Headings inside a quote are not listed here, yet they still count toward the anchor
        // numbering, since the quote is parsed with the same anchor table.
        Headings = [.. blocks.OfType<MarkdownHeading>()];
    }

    public static MarkdownDocument Parse(string text)
    {
        // Comments are cut before the split, so one spanning several lines leaves no empty lines
        // behind, and "\r" never reaches a block.
        text = Comment.Replace(text, "").ReplaceLineEndings("\n");
        return new(ParseBlocks(text.Split('\n'), new Dictionary<string, int>(StringComparer.Ordinal)));
    }

    // Comments carry no guidance and the renderer has no use for them, so
    // they are dropped here
    private static readonly Regex Comment = new("<!--.*?-->", RegexOptions.Singleline);
    /// <summary>
    /// Only the digits are captured. "3." and "3)" both give the marker "3", and a space must
    /// follow.
    /// </summary>
    private static readonly Regex OrderedMarker = new(@"^(\d{1,9})[.)] ");

    private static List<MarkdownBlock> ParseBlocks(IReadOnlyList<string> lines,
        Dictionary<string, int> anchors)
    {
        var blocks = new List<MarkdownBlock>();
        var paragraph = new List<string>();

        void EndParagraph()
        {
            if (paragraph.Count > 0)
            {
                blocks.Add(new MarkdownParagraph(Inline(string.Join(' ', paragraph))));
                paragraph.Clear();
            }
        }

        for (int at = 0; at < lines.Count; at++)
        {
            string line = lines[at];
            string trimmed = line.Trim();

            // Blank lines end the paragraph that precedes them
            if (trimmed.Length == 0)
            {
                EndParagraph();
                continue;
            }

            // A block may open beneath a paragraph with no blank line between
            bool starts = StartsBlock(line) || ListItem(line) != null;
            if (!starts)
            {
                paragraph.Add(trimmed);
                continue;
            }

            EndParagraph();

            if (trimmed.StartsWith("```"))
            {
                var code = new List<string>();

                // The opening fence is skipped here; the loop's own step
                // passes the closing one
                at++;
                // With no closing fence, the rest of the document becomes code.
                while (at < lines.Count && !lines[at].Trim().StartsWith("```"))
                    code.Add(lines[at++]);

                blocks.Add(new MarkdownCode(string.Join('\n', code)));
            }
            else if (HeadingLevel(trimmed) is int level and > 0)
            {
                // The anchor is taken from the heading's plain text, which is
                // what the contents block links to
                var title = Inline(trimmed[level..].Trim().TrimEnd('#').TrimEnd());
                blocks.Add(new MarkdownHeading(level, title, Anchor(title.Plain, anchors)));
            }
            else if (IsRule(trimmed))
            {
                blocks.Add(new MarkdownRule());
            }
            else if (trimmed.StartsWith('>'))
            {
                var quoted = new List<string>();
                // A quoted line must begin with '>' after its indentation; the first line without
                // one ends the quote.
                while (at < lines.Count && lines[at].TrimStart().StartsWith('>'))
                {
                    string inner = lines[at].TrimStart()[1..];
                    // Only one space after '>' is dropped, so deeper indentation survives into the
                    // nested parse.
                    quoted.Add(inner.StartsWith(' ') ? inner[1..] : inner);
                    at++;
                }
                // Steps back onto the last quoted line so the loop's step does not skip the line
                // after the quote.
                at--;
                blocks.Add(new MarkdownQuote(ParseBlocks(quoted, anchors)));
            }
            else if (trimmed.StartsWith('|'))
            {
                var rows = new List<string>();
                while (at < lines.Count && lines[at].TrimStart().StartsWith('|'))
                    rows.Add(lines[at++].Trim());
                // As for quotes, this keeps the line after the table from being skipped.
                at--;
                blocks.Add(Table(rows));
            }
            else if (ListItem(line) is (int level2, var marker, var text))
            {
                // A list item may run over several lines; the wrapped lines
                // continue it
                var item = new List<string> { text };
                // The wrapped lines are trimmed and joined with spaces, so their indentation never
                // changes the item's level.
                while (at + 1 < lines.Count && lines[at + 1].Trim().Length > 0
                    && !StartsBlock(lines[at + 1]) && ListItem(lines[at + 1]) == null)
                {
                    item.Add(lines[++at].Trim());
                }
                // Items stay flat blocks; nesting is only the level number.
                blocks.Add(new MarkdownListItem(level2, marker, Inline(string.Join(' ', item))));
            }
        }

        EndParagraph();
        return blocks;
    }

    // A line that begins a non-paragraph block, so it ends whatever precedes
    // it even with no blank line between the two
    private static bool StartsBlock(string line)
    {
        string trimmed = line.Trim();
        return trimmed.StartsWith("```") || HeadingLevel(trimmed) > 0
            || IsRule(trimmed) || trimmed.StartsWith('>') || trimmed.StartsWith('|');
    }

    private static int HeadingLevel(string trimmed)
    {
        int level = 0;
        while (level < trimmed.Length && trimmed[level] == '#') level++;
        // "#" alone is a level-one heading with no text. "#tag" and seven hashes are not headings.
        return level is < 1 or > 6 || (level != trimmed.Length && trimmed[level] != ' ') ? 0 : level;
    }

    private static bool IsRule(string trimmed)
        => trimmed.Length >= 3 && (trimmed.All(c => c == '-') || trimmed.All(c => c == '*')
            || trimmed.All(c => c == '_'));

    /// <summary>
    /// A list line split into its indentation depth, its marker ("1." style
    /// kept; null for a bullet) and its text, or null where the line is not
    /// an item.
    /// </summary>
    private static (int Level, string? Marker, string Text)? ListItem(string line)
    {
        int columns = 0;
        int at = 0;

        while (at < line.Length && line[at] is '\t' or ' ')
        {
            // A tab counts as four columns. Four spaces or one tab give level 2, and three spaces
            // give level 1.
            columns += line[at] == '\t' ? 4 : 1;
            at++;
        }

        string rest = line[at..];

        // Two spaces step one level deeper
        if (rest.Length >= 2 && rest[0] is '*' or '+' or '-' && rest[1] == ' ')
            return (columns / 2, null, rest[2..].Trim());

        var ordered = OrderedMarker.Match(rest);
        return ordered.Success ? (columns / 2, ordered.Groups[1].Value, rest[ordered.Length..].Trim()) : null;
    }

    private static MarkdownTable Table(List<string> lines)
    {
        var header = Cells(lines[0]);

        // The second line is the divider (---, :---:, | --- |)
        int first = lines.Count > 1 && lines[1].All(c => c is ' ' or '-' or ':' or '|') ? 2 : 1;

        // Rows longer than the header lose their extra cells, and shorter ones are padded.
        var rows = lines.Skip(first).Select(line =>
        {
            var cells = Cells(line);
            return (IReadOnlyList<MarkdownInline>)Enumerable.Range(0, header.Count)
                .Select(column => column < cells.Count ? cells[column] : new MarkdownInline([])).ToList();
        }).ToList();

        return new(header, rows);
    }

    // A `\|` puts a pipe in a cell
    private static List<MarkdownInline> Cells(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        // While inside a code span, a pipe belongs to the cell rather than splitting it.
        bool code = false;

        for (int at = 0; at < line.Length; at++)
        {
            char c = line[at];
            if (c == '\\' && at + 1 < line.Length && line[at + 1] == '|')
            {
                cell.Append('|');
                at++;
            }
            else if (c == '|' && !code)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                // The backtick stays in the cell so Inline still reads the code span.
                code ^= c == '`';
                cell.Append(c);
            }
        }
        cells.Add(cell.ToString());

        // "| a | b |" splits into "", " a ", " b ", ""; the empty edge cells are dropped here.
        if (line.StartsWith('|')) cells.RemoveAt(0);
        // A trailing "\|" was an escaped pipe inside the last cell, so that cell stays.
        if (line.EndsWith('|') && !line.EndsWith(@"\|") && cells.Count > 0) cells.RemoveAt(cells.Count - 1);

        return cells.Select(text => Inline(text.Trim())).ToList();
    }

    private static MarkdownInline Inline(string text)
    {
        var spans = new List<MarkdownSpan>();
        var run = new StringBuilder();
        bool bold = false, italic = false;

        void Flush()
        {
            if (run.Length > 0)
            {
                spans.Add(new(run.ToString(), bold, italic, false, null));
                run.Clear();
            }
        }

        for (int at = 0; at < text.Length; at++)
        {
            char c = text[at];

            // A backslash keeps the punctuation or symbol that follows it literal
            if (c == '\\' && at + 1 < text.Length
                && (char.IsPunctuation(text[at + 1]) || char.IsSymbol(text[at + 1])))
            {
                run.Append(text[++at]);
                continue;
            }

            // Bold nests within italic. A bold marker toggles bold; an italic
            // marker follows the emphasis rules rather than ending a bold run
            // early at a bare "*".
            if (c == '*' && at + 1 < text.Length && text[at + 1] == '*')
            {
                Flush();
                bold = !bold;
                at++;
                continue;
            }

            if (ItalicMarker(text, at, italic))
            {
                Flush();
                italic = !italic;
                continue;
            }

            // A code span takes its contents as written
            if (c == '`')
            {
                int end = text.IndexOf('`', at + 1);
                // An unmatched backtick stays as a literal character.
                if (end > 0)
                {
                    Flush();
                    // A code span keeps the bold and italic around it.
                    spans.Add(new(text[(at + 1)..end], bold, italic, true, null));
                    at = end;
                    continue;
                }
            }

            // A link keeps its text and its target
            if (c == '[')
            {
                int close = text.IndexOf(']', at + 1);
                if (close > 0 && close + 1 < text.Length && text[close + 1] == '(')
                {
                    int end = text.IndexOf(')', close + 2);
                    if (end > 0)
                    {
                        Flush();
                        string target = text[(close + 2)..end].Trim();
                        // The link text is parsed on its own, so emphasis inside it works. The
                        // emphasis around the link is added on top, and the first ')' ends the
                        // target.
                        spans.AddRange(Inline(text[(at + 1)..close]).Spans.Select(part =>
                            part with { Bold = part.Bold || bold, Italic = part.Italic || italic, Link = target }));
                        at = end;
                        continue;
                    }
                }
            }

            run.Append(c);
        }

        Flush();
        return new(spans);
    }

    /// <summary>
    /// Whether the emphasis marker at <paramref name="at"/> opens or closes
    /// emphasis. Underscore inside a word - snake_case, Brirator_Engine.exe -
    /// opens nothing, since an unmatched underscore would otherwise italicise
    /// everything that follows it.
    /// </summary>
    private static bool ItalicMarker(string text, int at, bool italic)
    {
        char marker = text[at];
        // A marker closes only after a non-space character. An underscore also needs no letter or
        // digit right after it.
        bool Closes(int index) => index > 0 && !char.IsWhiteSpace(text[index - 1])
            && (marker != '_' || index + 1 >= text.Length || !char.IsLetterOrDigit(text[index + 1]));

        if (marker is not '*' and not '_') return false;
        if (italic) return Closes(at);

        // Not open yet: only legal with something to emphasise before the
        // matching marker
        if (at + 1 >= text.Length || char.IsWhiteSpace(text[at + 1])
            || (marker == '_' && at > 0 && char.IsLetterOrDigit(text[at - 1])))
        {
            return false;
        }
        // Searching from at + 2 requires at least one character between the markers. For "*a*",
        // the search finds index 2 and closes there.
        int end = text.IndexOf(marker, at + 2);
        while (end > 0)
        {
            if (Closes(end)) return true;
            end = text.IndexOf(marker, end + 1);
        }
        return false;
    }

    // GitHub's anchor: lower case, spaces to hyphens, punctuation dropped, and
    // a repeated heading numbered from 1 in the order the headings occur
    private static string Anchor(string title, Dictionary<string, int> anchors)
    {
        var chars = new StringBuilder();
        // "Getting Started!" gives "getting-started". Non-ASCII letters are kept too.
        foreach (char c in title.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_') chars.Append(c);
            else if (c == ' ') chars.Append('-');
        }

        string anchor = chars.ToString();
        // The first repeat gets "-1" and the second "-2", because the count stored is one more
        // than the suffix just handed out.
        if (anchors.TryGetValue(anchor, out int seen))
        {
            anchors[anchor] = seen + 1;
            return $"{anchor}-{seen}";
        }

        anchors[anchor] = 1;
        return anchor;
    }
}
