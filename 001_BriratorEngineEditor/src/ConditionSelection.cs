namespace Brirator.Engine.Editor;

/// <summary>A condition, picked out by its guid.</summary>
internal sealed record ConditionSelection(short Guid) : EditorSelection;
