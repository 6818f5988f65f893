using Brirator.Engine.World;

namespace Brirator.Engine.Editor;

/// <summary>
/// What the editor window hands to the lobby when it closes - whether the lobby is back, or the
/// game is to start.
/// </summary>
public sealed record EditorResult(EditorExit Exit, EditorPlay? Play);

/// <summary>
/// The mission the editor window is to play, and how the game is to be launched for it.
/// </summary>
public sealed record EditorPlay(string Mission, ShellLaunch Launch);
