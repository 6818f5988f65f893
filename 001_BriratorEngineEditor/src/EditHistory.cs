using System.Collections.Generic;

namespace Brirator.Engine.Editor;

/// <summary>
/// The stack of edits that undo and redo step through, and the point it was saved at so the
/// editor knows when there is something to lose. Recording an edit clears what could have been
/// redone.
/// </summary>
internal sealed class EditHistory
{
    private readonly List<IEditorEdit> _undo = new();
    private readonly List<IEditorEdit> _redo = new();

    /// <summary>What runs after each recorded, undone or redone edit.</summary>
    private readonly System.Action _stepped;

    /// <summary>How many edits were there when the mission was saved, and the top of them - the
    /// mission is unchanged exactly while both still hold.</summary>
    private int _savedDepth;

    private IEditorEdit? _savedTop;

    public EditHistory(System.Action stepped)
    {
        _stepped = stepped;
    }

    /// <summary>Whether there is anything to undo.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>Whether there is anything to redo.</summary>
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Whether the world is not as the last save left it - an edit made, or undone back past it,
    /// or redone again.
    /// </summary>
    public bool Dirty => _undo.Count != _savedDepth || !ReferenceEquals(Top, _savedTop);

    private IEditorEdit? Top => _undo.Count > 0 ? _undo[^1] : null;

    /// <summary>Records an edit, and clears what could have been redone.</summary>
    public void Record(IEditorEdit edit)
    {
        _undo.Add(edit);
        // The undone edits no longer follow the new top, so they cannot be redone.
        _redo.Clear();
        _stepped();
    }

    /// <summary>Takes the last edit out of the world.</summary>
    public void Undo()
    {
        // The edit changes stacks before it runs. If its Undo throws, it stays on the redo stack
        // and _stepped is skipped.
        IEditorEdit? edit = Move(_undo, _redo);

        if (edit is not null)
        {
            edit.Undo();
            _stepped();
        }
    }

    /// <summary>Puts the last undone edit back.</summary>
    public void Redo()
    {
        IEditorEdit? edit = Move(_redo, _undo);

        if (edit is not null)
        {
            edit.Redo();
            _stepped();
        }
    }

    /// <summary>Records the world as it now is as the saved one.</summary>
    public void MarkSaved()
    {
        _savedDepth = _undo.Count;
        _savedTop = Top;
    }

    /// <summary>Declares there is no save yet, so the world is unsaved however the stack looks.</summary>
    public void MarkNeverSaved() => _savedDepth = -1;

    /// <summary>Whether the mission has never been saved.</summary>
    public bool NeverSaved => _savedDepth == -1;

    /// <summary>Moves the top of one stack onto the other.</summary>
    private static IEditorEdit? Move(List<IEditorEdit> from, List<IEditorEdit> to)
    {
        if (from.Count == 0)
        {
            return null;
        }

        IEditorEdit edit = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(edit);
        return edit;
    }
}
