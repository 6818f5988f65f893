namespace Brirator.Engine.Editor;

/// <summary>
/// One block of a parsed Markdown document. Output-facing only.
/// </summary>
internal abstract record MarkdownBlock;

/// <summary>
/// A run of text with how it is to be drawn. A link carries where it points.
/// </summary>
internal sealed record MarkdownSpan(
    string Text, bool Bold, bool Italic, bool Code, string? Link);

/// <summary>One paragraph of prose; a blank line separates paragraphs.</summary>
internal sealed record MarkdownParagraph(MarkdownInline Text) : MarkdownBlock;

/// <summary>
/// A heading of level one to six, with the anchor the contents list jumps to.
/// </summary>
internal sealed record MarkdownHeading(int Level, MarkdownInline Text, string Anchor)
    : MarkdownBlock;

/// <summary>
/// One item of a numbered or bulleted list. A null marker is a bullet, and an
/// indent of one is two spaces in the source.
/// </summary>
internal sealed record MarkdownListItem(int Level, string? Marker, MarkdownInline Text)
    : MarkdownBlock;

/// <summary>
/// Preformatted text from a fenced block, kept verbatim.
/// </summary>
internal sealed record MarkdownCode(string Text) : MarkdownBlock;

/// <summary>A horizontal rule.</summary>
internal sealed record MarkdownRule : MarkdownBlock;

/// <summary>
/// A block quote, which holds whole blocks rather than a single line.
/// </summary>
internal sealed record MarkdownQuote(IReadOnlyList<MarkdownBlock> Blocks) : MarkdownBlock;

/// <summary>
/// A pipe table: one header row and any number of body rows. Short rows are
/// padded with empty cells when the source is parsed, so every row is as wide
/// as the header.
/// </summary>
internal sealed record MarkdownTable(
    IReadOnlyList<MarkdownInline> Header,
    IReadOnlyList<IReadOnlyList<MarkdownInline>> Rows) : MarkdownBlock;
