using System;
using Brirator.Engine.Content;
using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>
/// What the game window hands the editor when it is opened - what the editor builds from, the
/// font to set its text in, and the window the editor replaces while it is open.
/// </summary>
public sealed record EditorLaunch(
    string InstallRoot,
    GameContent? SimulatorContent,
    Func<GameContent>? ShellContent,
    string FontPath)
{
    /// <summary>The mission the editor opens in - set when the game asks for its editor, left null at the lobby.</summary>
    public string? Mission { get; init; }

    /// <summary>The bold font.</summary>
    public string? BoldFontPath { get; init; }

    /// <summary>The italic font.</summary>
    public string? ItalicFontPath { get; init; }

    /// <summary>
    /// The game window the editor replaces while it is open - set when the editor opens from the
    /// game. Left null when the editor opens from the lobby.
    /// </summary>
    public HostWindow? Window { get; init; }

    /// <summary>Whether the editor was opened from the game rather than from the lobby.</summary>
    public bool FromGame => Window is not null;
}
