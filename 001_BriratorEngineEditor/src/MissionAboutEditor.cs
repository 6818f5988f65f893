using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Edits a mission's about values, carrying each change through the editor's
/// undo history like any other change.
/// </summary>
internal sealed class MissionAboutEditor
{
    private readonly EditHistory _history;
    /// <summary>
    /// Only the last request before RunRequest applies.
    /// </summary>
    private MissionAbout? _requested;

    public MissionAbout About { get; private set; } = MissionAbout.Blank;

    public MissionAboutEditor(EditHistory history)
    {
        _history = history;
    }

    // Not recorded, so opening this mission is not one of the steps undo
    // walks back.
    public void Load(MissionAbout about)
    {
        About = about;
    }

    public void Request(MissionAbout about) => _requested = about;

    public void RunRequest()
    {
        var request = _requested;
        if (request is not { } about) return;
        _requested = null;
        Set(about);
    }

    public void Set(MissionAbout about)
    {
        // An unchanged value adds no undo step.
        if (about == About) return;

        // The edit takes the previous values before they are replaced, ready
        // for undo to walk back over.
        var edit = new AboutEdit(this, About, about);
        About = about;
        _history.Record(edit);
    }

    private sealed class AboutEdit : IEditorEdit
    {
        private MissionAboutEditor _editor; private MissionAbout _before; private MissionAbout _after;

        public AboutEdit(MissionAboutEditor editor, MissionAbout before, MissionAbout after)
        {
            _editor = editor; _before = before; _after = after;
        }

        /// <summary>
        /// Undo and redo set the value directly, not through Set, so walking the history records no
        /// new steps.
        /// </summary>
        public void Undo() => _editor.About = _before;
        public void Redo() => _editor.About = _after;
    }
}
