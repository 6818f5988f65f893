namespace Brirator.Engine.Editor;

/// <summary>A line of text as parsed: its spans in order.</summary>
internal sealed record MarkdownInline(IReadOnlyList<MarkdownSpan> Spans)
{
    /// <summary>Every run's text, concatenated in order and without its markup.</summary>
    public string Plain => string.Concat(Spans.Select(span => span.Text));
}
