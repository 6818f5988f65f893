namespace Brirator.Engine.Editor;

/// <summary>
/// How a mission's waiting convoys render in the editor's viewport.
/// </summary>
public enum WaitingGroupDisplay
{
    /// <summary>
    /// As the first member, Drawn is the enum's default value.
    /// </summary>
    Drawn,

    Outlined,

    Hidden,
}
