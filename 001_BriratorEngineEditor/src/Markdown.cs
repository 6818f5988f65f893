namespace Brirator.Engine.Editor;

/// <summary>
/// An inline run of text and its style (ADR-0012).
/// </summary>
/// <param name="Text">The run, with its markup already removed.</param>
/// <param name="Bold">Strong emphasis, "**" or "__".</param>
/// <param name="Italic">Emphasis, "*" or "_".</param>
/// <param name="Code">Code span, surrounded by backquotes.</param>
/// <param name="Link">Target URL when this run is a link, else null.</param>
internal sealed record MarkdownSpan(
    string Text,
    bool Bold = false,
    bool Italic = false,
    bool Code = false,
    string? Link = null);

/// <summary>
/// A line of text as parsed: spans and what produced them. One flat list is enough for the
/// prose the engine's guides use.
/// </summary>
internal sealed record MarkdownInline(IReadOnlyList<MarkdownSpan> Spans)
{
    /// <summary>
    /// Every run's text, concatenated in order and without its markup (6124).
    /// </summary>
    public string Plain => string.Concat(Spans.Select(span => span.Text));
}

/// <summary>
/// A block of a parsed guide.
/// </summary>
internal abstract record MarkdownBlock;

/// <summary>
/// A heading, one to six levels: deeper reads as less.
/// </summary>
internal sealed record MarkdownHeading(int Level, MarkdownInline Text, string Anchor) : MarkdownBlock;

/// <summary>
/// Ordinary prose.
/// </summary>
internal sealed record MarkdownParagraph(MarkdownInline Text) : MarkdownBlock;

/// <summary>
/// A line of a list: a bullet, a number, or a nested one of either (6124).
/// </summary>
internal sealed record MarkdownListItem(int Depth, string Number, MarkdownInline Text) : MarkdownBlock;

/// <summary>
/// Text set off from the rest by the author's voice: the guides' assumptions, corrections,
/// and notes.
/// </summary>
internal sealed record MarkdownQuote(IReadOnlyList<MarkdownBlock> Blocks) : MarkdownBlock;
