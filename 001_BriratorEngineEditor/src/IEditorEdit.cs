namespace Brirator.Engine.Editor;

/// <summary>
/// One undoable edit, recorded on EditHistory.
/// </summary>
interface IEditorEdit
{
    /// <summary>
    /// Redo reapplies the edit after Undo has reverted it.
    /// </summary>
    void Undo();
    void Redo();
}
