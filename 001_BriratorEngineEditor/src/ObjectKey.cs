namespace Brirator.Engine.Editor;

/// <summary>
/// Names a layout object across the edits that can reorder or renumber it.
///
/// A GUID is what the file keys references on, so it survives a reorder on its own; the table
/// is what lets the same key name the same object after something before it is added or removed.
/// </summary>
internal readonly record struct ObjectKey(int Row, short Guid);
