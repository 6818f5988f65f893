namespace Brirator.Engine.Editor;

/// <summary>A timer, picked out by its guid.</summary>
internal sealed record TimerSelection(short Guid) : EditorSelection;
