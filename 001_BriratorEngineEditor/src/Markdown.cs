namespace Brirator.Engine.Editor;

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
