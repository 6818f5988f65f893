using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace Brirator.Engine.Editor;


/// <summary>
/// The manual, <c>editor-manual.md</c>, read from the resource the build embedds; the
/// user guide the EDITING.md becomes, since nothing here carries the repository.
/// </summary>
/// <remarks>
/// Furthermore, contents the tree of its <c>##</c> headings with the one read showed in
/// bold, which the row the scrolling reaches picks, and rendered enough markdown for that
/// guide: headings, paragraphs, bullet and numbered lists, quotes, tables, the monospace
/// blocks, horizontal rules and the inline markers, the italic and bold ones pointing at
/// headings here and the outward ones at the web.
/// </remarks>
internal sealed class HelpWindow
{
    /// <summary>
    /// The first size, in unscaled pixels.
    /// </summary>
    private const float StartWidth = 920;
    private const float StartHeight = 720;

    /// <summary>
    /// The first width of the contents column, scaled like the docks; capped at a share
    /// of the window once dragged narrow.
    /// </summary>
    private const float ContentsWidth = 240;
    private const float ContentsShare = 0.35f;

    /// <summary>
    /// The manual's name among the embedded resources; without one, such only the build
    /// carrying no manual showed.
    /// </summary>
    private const string ManualResource = "editor-manual.md";

    /// <summary>The links, the highlighted row among them and the quote's bar.</summary>
    private static readonly Vector4 LinkColor = new(0.45f, 0.7f, 1f, 1f);
    private static readonly Vector4 CodeColor = new(0.92f, 0.8f, 0.58f, 1f);
    private static readonly Vector4 CodeBackground = new(1f, 1f, 1f, 0.09f);
    private static readonly Vector4 QuoteBar = new(0.45f, 0.7f, 1f, 0.8f);

    private readonly Func<ImFontPtr?> _headingFont;
    private readonly Func<ImFontPtr?> _italicFont;

    /// <summary>Whether the window is open, unlike the docks one of a menu item's.</summary>
    private bool _open;

    /// <summary>The heading the next drawing scrolls to, once; the one a contents row or a link picked.</summary>
    private string _scrollTo;

    /// <summary>The heading the contents column highlights.</summary>
    private string _current;

    /// <summary>The last heading scrolled past while scrolling by hand, for the highlight to return to.</summary>
    private string _reached;

    /// <summary>The link the last drawing hovered, to draw across its word.</summary>
    private string _hoveredLink;

    /// <summary>The link the drawing being made hovers.</summary>
    private string _hovering;

    /// <summary>The manual, read once the window is first opened.</summary>
    private readonly Lazy<MarkdownDocument> _manual = new(ReadManual);

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="headingFont">The bold face at heading size, read at drawing time.</param>
    /// <param name="italicFont">The italic face, read at drawing time.</param>
    public HelpWindow(Func<ImFontPtr?> headingFont, Func<ImFontPtr?> italicFont)
    {
        _headingFont = headingFont;
        _italicFont = italicFont;
    }

    /// <summary>
    /// Opens the window, or brings it forwards.
    /// </summary>
    public void Open() => _open = true;

    /// <summary>
    /// Draws the window while it is open.
    /// </summary>
    public void Draw()
    {
        if (!_open)
        {
            return;
        }

        // The first size follows the scale, or the window gets too small to read once the
        // scale has grown.
        ImGui.SetNextWindowSize(Platform.ScaledImGui.Scaled(new Vector2(StartWidth, StartHeight)), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        if (ImGui.Begin("Help", ref _open, ImGuiWindowFlags.NoCollapse))
        {
            var manual = _manual.Value;
            if (manual is null)
            {
                EditorText.Note("This build carries no manual.");
            }
            else
            {
                // Starts at 240 scaled pixels but never exceeds 35% of the inner width; at 600
                // pixels wide, it is held to 210.
                var width = Math.Min(Platform.ScaledImGui.Scaled(ContentsWidth), ImGui.GetContentRegionAvail().X * ContentsShare);
                if (ImGui.BeginChild("##contents", new Vector2(width, 0f), ImGuiChildFlags.Borders))
                {
                    DrawContents(manual);
                }

                // EndChild is called whether or not BeginChild returned true, as ImGui requires;
                // End below follows the same rule.
                ImGui.EndChild();
                ImGui.SameLine();

                if (ImGui.BeginChild("##manual", Vector2.Zero, ImGuiChildFlags.Borders))
                {
                    DrawManual(manual);
                }

                ImGui.EndChild();
            }
        }

        ImGui.End();
    }

    /// <summary>
    /// Reads the manual out of the build.
    /// </summary>
    /// <returns>The document, or none when the build carries none.</returns>
    private static MarkdownDocument ReadManual()
    {
        using var resource = typeof(HelpWindow).Assembly.GetManifestResourceStream(ManualResource);
        // Lazy keeps the result, null included, so a build without the resource is not read again.
        return resource is null ? null : MarkdownDocument.Parse(new StreamReader(resource).ReadToEnd());
    }

    /// <summary>
    /// Draws the contents column: every <c>##</c> heading, deeper ones indented, in the
    /// order they come, and picking one a jump to it.
    /// </summary>
    /// <param name="manual">The manual.</param>
    private void DrawContents(MarkdownDocument manual)
    {
        foreach (var heading in manual.Headings.Where(heading => heading.Level >= 2))
        {
            // Level 2 sits at the margin and each deeper level adds one IndentSpacing; a level-4
            // heading is indented by two.
            var indent = (heading.Level - 2) * ImGui.GetStyle().IndentSpacing;
            if (indent > 0)
            {
                ImGui.Indent(indent);
            }

            var bold = heading.Level == 2 ? EditorText.BoldFont?.Invoke() : null;
            if (bold is { } shown)
            {
                ImGui.PushFont(shown);
            }

            // The anchor is the row's id, so headings with the same text keep separate rows.
            if (EditorText.WrappedSelectable(heading.Text.Plain, heading.Anchor, heading.Anchor == _current))
            {
                GoTo(heading.Anchor);
            }

            if (bold is not null)
            {
                ImGui.PopFont();
            }

            if (indent > 0)
            {
                ImGui.Unindent(indent);
            }
        }
    }

    /// <summary>
    /// Draws the manual, highlighting the row the scrolling has reached.
    /// </summary>
    /// <param name="manual">The manual.</param>
    private void DrawManual(MarkdownDocument manual)
    {
        // Taken before drawing, since the heading being jumped to clears _scrollTo while it is
        // drawn. On that frame the scroll has not moved yet, so the highlight GoTo set must not be
        // replaced by the heading reached at the old position.
        var jumping = _scrollTo is not null;
        // Cleared each drawing. Headings come in order, so this ends as the last one at or above
        // the view's top plus a line, or null above the first.
        _reached = null;
        _hovering = null;
        DrawBlocks(manual.Blocks);
        // Handed on to the next drawing because a link's words drawn before the hovered one are
        // already down once the hover is known. The underline therefore trails the mouse by one
        // frame.
        _hoveredLink = _hovering;

        // At the foot of the manual the scrolling cannot reach the last headings, so the
        // row last highlighted stays highlighted there.
        if (!jumping && _scrollTo is null && ImGui.GetScrollY() < ImGui.GetScrollMaxY() - 1f)
        {
            // The one-pixel slack lets a scroll a fraction short of its maximum count as the foot.
            _current = _reached;
        }
    }

    /// <summary>
    /// Jumps to a row by its heading's anchor, highlighting it now and scrolling to the
    /// heading on the next drawing.
    /// </summary>
    /// <param name="anchor">The heading's anchor.</param>
    private void GoTo(string anchor)
    {
        // An anchor no heading carries does nothing, so a hash link to an absent heading neither
        // scrolls nor moves the highlight.
        if (_manual.Value is { } manual && manual.Headings.Any(heading => heading.Anchor == anchor))
        {
            _scrollTo = anchor;
            _current = anchor;
        }
    }

    /// <summary>
    /// Draws the blocks of a manual or a quote one after another, spaced apart but for
    /// list rows that follow one another.
    /// </summary>
    /// <param name="blocks">The blocks.</param>
    private void DrawBlocks(IReadOnlyList<MarkdownBlock> blocks)
    {
        for (var index = 0; index < blocks.Count; index++)
        {
            // Spacing is left out only between two consecutive list rows, so a list reads as one
            // block.
            if (index > 0 && (blocks[index] is not MarkdownListItem || blocks[index - 1] is not MarkdownListItem))
            {
                ImGui.Spacing();
            }

            // Rows may share their text, so each block gets its own id.
            ImGui.PushID(index);
            switch (blocks[index])
            {
                case MarkdownHeading heading:
                    // First is counted per block list, so a heading leading a quote also gets no
                    // air above it.
                    DrawHeading(heading, first: index == 0);
                    break;
                case MarkdownParagraph paragraph:
                    DrawInline(paragraph.Text);
                    break;
                case MarkdownListItem item:
                    DrawListItem(item);
                    break;
                case MarkdownQuote quote:
                    DrawQuote(quote);
                    break;
                case MarkdownTable table:
                    DrawTable(table);
                    break;
                case MarkdownCode code:
                    DrawCode(code);
                    break;
                case MarkdownRule:
                    ImGui.Separator();
                    break;
            }

            ImGui.PopID();
        }
    }

    /// <summary>
    /// Draws a heading: the guide's first <c>##</c>s big with an air and a rule under
    /// them, the others bold, and remembers where one is once the drawing reaches it.
    /// </summary>
    /// <param name="heading">The heading.</param>
    /// <param name="first">Whether it is the first block, for no air above it.</param>
    private void DrawHeading(MarkdownHeading heading, bool first)
    {
        var top = ImGui.GetCursorPosY();
        // Cursor and scroll are both in the window's content coordinates, so a heading counts as
        // reached once its top is within one font height below the top of the view.
        if (top <= ImGui.GetScrollY() + ImGui.GetFontSize())
        {
            _reached = heading.Anchor;
        }

        if (heading.Anchor == _scrollTo)
        {
            // Set before the heading draws, so its own top lands at the top of the view. It is
            // cleared so the jump happens once and hand scrolling is not pulled back.
            ImGui.SetScrollY(top);
            _scrollTo = null;
        }

        // Levels 1 and 2 both count as sections and get the heading face and rule.
        var section = heading.Level <= 2;
        if (section && !first)
        {
            ImGui.Dummy(new Vector2(0f, ImGui.GetFontSize() * 0.6f));
        }

        if (section)
        {
            DrawInline(heading.Text, _headingFont());
            ImGui.Separator();
        }
        else
        {
            DrawInline(heading.Text, bold: true);
        }
    }

    /// <summary>
    /// Draws a list row at its depth, a dot or the number it has.
    /// </summary>
    /// <param name="item">The row.</param>
    private void DrawListItem(MarkdownListItem item)
    {
        var step = ImGui.GetFontSize() * 1.4f;
        // Each depth adds a step of 1.4 font heights. At a 16-pixel font, a top-level row is
        // indented 22.4 pixels and a nested one 44.8.
        var margin = step * (item.Level + 1);
        ImGui.Indent(margin);

        var dot = ImGui.GetCursorScreenPos();
        var font = ImGui.GetFontSize();
        var colour = ImGui.GetColorU32(ImGuiCol.Text);
        var draws = ImGui.GetWindowDrawList();
        if (item.Marker is { } number)
        {
            var text = $"{number}.";
            // Right-aligned to end 0.35 font heights left of the text, so "9." and "10." end in
            // the same place.
            draws.AddText(new Vector2(dot.X - (ImGui.CalcTextSize(text).X + (font * 0.35f)), dot.Y), colour, text);
        }
        else
        {
            draws.AddCircleFilled(new Vector2(dot.X - (step * 0.5f), dot.Y + (font * 0.5f)), font * 0.15f, colour);
        }

        DrawInline(item.Text);
        ImGui.Unindent(margin);
    }

    /// <summary>
    /// Draws a quote's blocks indented behind a bar down their height.
    /// </summary>
    /// <param name="quote">The quote.</param>
    private void DrawQuote(MarkdownQuote quote)
    {
        var start = ImGui.GetCursorScreenPos();
        var step = ImGui.GetFontSize() * 0.9f;

        ImGui.Indent(step);
        DrawBlocks(quote.Blocks);
        ImGui.Unindent(step);

        // Read after the quote's blocks are drawn, so the bar ends at the bottom of its last item.
        // The bar sits at the unindented edge, clear of the indented text.
        var bottom = ImGui.GetItemRectMax().Y;
        ImGui.GetWindowDrawList().AddRectFilled(start, new Vector2(start.X + Platform.ScaledImGui.Scaled(4f), bottom), ImGui.GetColorU32(QuoteBar));
    }

    /// <summary>
    /// Draws a table's header shaded and bold over the cells under it.
    /// </summary>
    /// <param name="table">The table.</param>
    private void DrawTable(MarkdownTable table)
    {
        // A table with no header cells is not drawn. Every row is read at each header column, so
        // rows must carry at least as many cells as the header.
        var columns = table.Header.Count;
        if (columns == 0)
        {
            return;
        }

        // A column's weight is its longest cell and its floor its widest word: a column
        // whose share of the width would cut that word is fixed at its width, and the
        // others share what is left the way the weights say.
        var weight = new float[columns];
        var widestWord = new float[columns];
        for (var column = 0; column < columns; column++)
        {
            // Weight counts characters of the plain text, with a floor of 1 so the shared sum is
            // never zero. A column whose longest cell has 30 characters stretches three times as
            // wide as one of 10.
            weight[column] = MathF.Max(table.Rows.Select(row => row[column].Plain.Length).Append(table.Header[column].Plain.Length).Max(), 1f);
            widestWord[column] = table.Rows.Select(row => WidestWord(row[column])).Append(WidestWord(table.Header[column], bold: true)).Max();
        }

        var style = ImGui.GetStyle();
        // Each column loses its cell padding on both sides and a pixel of border, so words are
        // measured against the width text can use.
        var wrapping = ImGui.GetContentRegionAvail().X - (columns * ((style.CellPadding.X * 2) + 1f));

        var fixedWidth = new bool[columns];
        var shrunk = true;
        // Fixing one column takes its widest word out of the width the others share, which can
        // push another column below its floor. So the passes repeat until one fixes nothing, and
        // there are at most as many passes as columns. Example: 300 pixels, weights 10 and 90,
        // widest words 50 and 40. The first column would get 30, so it is fixed at 50; the second
        // then gets all of the 250 left and stays stretched.
        while (shrunk)
        {
            shrunk = false;
            var left = wrapping - Enumerable.Range(0, columns).Where(column => fixedWidth[column]).Sum(column => widestWord[column]);
            var shared = Enumerable.Range(0, columns).Where(column => !fixedWidth[column]).Sum(column => weight[column]);
            for (var column = 0; column < columns; column++)
            {
                if (!fixedWidth[column] && left * weight[column] / shared < widestWord[column])
                {
                    fixedWidth[column] = true;
                    shrunk = true;
                }
            }
        }

        if (!ImGui.BeginTable("##table", columns, ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingStretchProp))
        {
            return;
        }

        for (var column = 0; column < columns; column++)
        {
            if (fixedWidth[column])
            {
                ImGui.TableSetupColumn($"##column{column}", ImGuiTableColumnFlags.WidthFixed, widestWord[column]);
            }
            else
            {
                ImGui.TableSetupColumn($"##column{column}", ImGuiTableColumnFlags.WidthStretch, weight[column]);
            }
        }

        ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
        // Shaded by hand, since the header cells are drawn with DrawInline rather than ImGui's
        // header widgets.
        ImGui.TableSetBgColor(ImGuiTableBgTarget.RowBg0, ImGui.GetColorU32(ImGuiCol.TableHeaderBg));
        for (var column = 0; column < columns; column++)
        {
            ImGui.TableSetColumnIndex(column);
            DrawInline(table.Header[column], bold: true);
        }

        foreach (var row in table.Rows)
        {
            ImGui.TableNextRow();
            for (var column = 0; column < columns; column++)
            {
                ImGui.TableSetColumnIndex(column);
                DrawInline(row[column]);
            }
        }

        ImGui.EndTable();
    }

    /// <summary>
    /// Draws a monospace block, the code tint and indented off the margin.
    /// </summary>
    /// <param name="code">The block.</param>
    private static void DrawCode(MarkdownCode code)
    {
        var step = ImGui.GetFontSize() * 0.9f;
        ImGui.Indent(step);
        ImGui.PushStyleColor(ImGuiCol.Text, CodeColor);
        ImGui.TextUnformatted(code.Text);
        ImGui.PopStyleColor();
        ImGui.Unindent(step);
    }

    /// <summary>
    /// Draws the spans one after another, wrapping them word by word against the column
    /// and between them; a link keeps its url in a tooltip, and a hash one another way:
    /// a body of the guide.
    /// </summary>
    /// <param name="text">The spans.</param>
    /// <param name="font">A face given priority, such a heading's size.</param>
    /// <param name="bold">Whether they are drawn bold, such a header's.</param>
    private void DrawInline(MarkdownInline text, ImFontPtr? font = null, bool bold = false)
    {
        // The right edge the words wrap against.
        var wrapping = ImGui.GetCursorScreenPos().X + ImGui.GetContentRegionAvail().X;

        // Whether the next word starts a line.
        var fresh = true;
        foreach (var span in text.Spans)
        {
            var face = Face(span, font, bold);
            if (face is { } shown)
            {
                ImGui.PushFont(shown);
            }

            foreach (var word in Words(span.Text))
            {
                // The edge test leaves out trailing spaces, so a word that fits only without them
                // stays on the line and its spaces may hang past the edge.
                if (!fresh && ImGui.GetItemRectMax().X + ImGui.CalcTextSize(word.TrimEnd()).X > wrapping)
                {
                    fresh = true;
                }

                // A word that starts a line drops its leading spaces.
                var shown1 = fresh ? word.TrimStart() : word;
                // A chunk of only spaces at a line's start trims to nothing and is skipped,
                // leaving fresh set for the next word.
                if (shown1.Length == 0)
                {
                    continue;
                }

                if (!fresh)
                {
                    // No gap is added between chunks; the spacing is the trailing spaces each
                    // chunk carries from Words.
                    ImGui.SameLine(0, 0);
                }

                DrawWord(shown1, span);
                fresh = false;
            }

            if (face is not null)
            {
                ImGui.PopFont();
            }
        }
    }

    /// <summary>
    /// Picks the face a span is drawn in, the given one while the markers did not ask or
    /// a bold or italic one is absent.
    /// </summary>
    /// <param name="span">The span.</param>
    /// <param name="font">A size already given priority.</param>
    /// <param name="bold">Whether the text is bold already, such a header's.</param>
    /// <returns>The face, or none for the current one.</returns>
    private ImFontPtr? Face(MarkdownSpan span, ImFontPtr? font, bool bold)
    {
        if (span.Bold || bold)
        {
            // A bold span or bold text gets the bold face in place of the given one. The given
            // font stays only when there is no bold face.
            return EditorText.BoldFont?.Invoke() ?? font;
        }

        return span.Italic ? _italicFont() ?? font : font;
    }

    /// <summary>
    /// The width of a text's widest word, spaces left out: the narrowest a text's cell
    /// should get from its neighbours.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="bold">Whether it is drawn bold, such a header's.</param>
    /// <returns>The width, in pixels.</returns>
    private float WidestWord(MarkdownInline text, bool bold = false)
    {
        var widest = 0f;
        foreach (var span in text.Spans)
        {
            var face = Face(span, null, bold);
            if (face is { } shown)
            {
                ImGui.PushFont(shown);
            }

            foreach (var word in Words(span.Text))
            {
                widest = MathF.Max(widest, ImGui.CalcTextSize(word.Trim()).X);
            }

            if (face is not null)
            {
                ImGui.PopFont();
            }
        }

        return widest;
    }

    /// <summary>
    /// Breaks a text after each run of spaces, so every chunk is a word with the spaces
    /// that follow it; spaces leading the text go with the first word, so no chunk is
    /// empty.
    /// </summary>
    /// <param name="text">The run of text.</param>
    /// <returns>The words and blanks, in order.</returns>
    private static IEnumerable<string> Words(string text)
    {
        var start = 0;
        for (var index = 0; index < text.Length; index++)
        {
            // A break falls after the last space of a run, so "a  b" gives "a  " and "b", and "  a
            // b" gives "  ", "a " and "b".
            if (text[index] == ' ' && (index + 1 == text.Length || text[index + 1] != ' '))
            {
                yield return text[start..(index + 1)];
                start = index + 1;
            }
        }

        // The last word, with no space after it, is yielded here. An empty text yields nothing.
        if (start < text.Length)
        {
            yield return text[start..];
        }
    }

    /// <summary>
    /// Draws one word, a span's tint over its start through its end and its link hand,
    /// the outward link's url in a tooltip, the hash one's own drawing along its line.
    /// </summary>
    /// <param name="shown">The word, shed of the space wrapping may have left.</param>
    /// <param name="span">The span it is of.</param>
    private void DrawWord(string shown, MarkdownSpan span)
    {
        var start = ImGui.GetCursorScreenPos();
        // Only a word placed after another on its line keeps leading spaces. Their width is
        // skipped so the shading and underline begin at the first letter.
        var leading = ImGui.CalcTextSize(shown[..(shown.Length - shown.TrimStart().Length)]).X;
        var width = ImGui.CalcTextSize(shown).X;
        var font = ImGui.GetFontSize();
        var draws = ImGui.GetWindowDrawList();
        if (span.Code)
        {
            var pad = Platform.ScaledImGui.Scaled(2f);
            draws.AddRectFilled(new Vector2(start.X + leading - pad, start.Y), new Vector2(start.X + width + pad, start.Y + font), ImGui.GetColorU32(CodeBackground), pad);
        }

        var tint = span.Link is not null ? LinkColor : span.Code ? CodeColor : (Vector4?)null;
        if (tint is { } colour)
        {
            ImGui.PushStyleColor(ImGuiCol.Text, colour);
        }

        ImGui.TextUnformatted(shown);

        if (tint is not null)
        {
            ImGui.PopStyleColor();
        }

        switch (span.Link)
        {
            case null:
                break;
            // A link without a leading '#' only shows its url on hover; clicking it does nothing
            // here.
            case var link when !link.StartsWith('#'):
                if (ImGui.IsItemHovered())
                {
                    Platform.ScaledImGui.Tooltip(link);
                }
                break;
            case var link:
                if (ImGui.IsItemHovered())
                {
                    _hovering = link;
                    ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
                }

                // Compared with the link hovered on the previous drawing, so every word of a
                // multi-word link is underlined, not only the one under the mouse.
                if (link == _hoveredLink)
                {
                    draws.AddLine(new Vector2(start.X + leading, start.Y + font), new Vector2(start.X + width, start.Y + font), ImGui.GetColorU32(LinkColor));
                }

                if (ImGui.IsItemClicked())
                {
                    // The leading '#' is cut off to leave the bare anchor GoTo compares with.
                    GoTo(link[1..]);
                }
                break;
        }
    }
}
