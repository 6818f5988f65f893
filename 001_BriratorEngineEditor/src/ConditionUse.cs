namespace Brirator.Engine.Editor;

/// <summary>One use of a condition group, and what it points at.</summary>
internal sealed record ConditionUse(string Label, EditorSelection Target);
