namespace Brirator.Engine.Editor;

/// <summary>
/// What the editor resolved to when it closed.
/// </summary>
public enum EditorExit
{
    /// <summary>
    /// Closed is the default value, being first.
    /// </summary>
    Closed,

    BackToGame,

    /// <summary>The mission in the window is left selected with Play wanted.</summary>
    Play,
}

/// <summary>
/// Where a new game's craft come from.
/// </summary>
public enum CybridLoadouts
{
    /// <summary>
    /// Vanilla is the default value, being first.
    /// </summary>
    Vanilla,

    Unrestricted,
}

/// <summary>
/// How one terrain sculpting stroke changes the heightmap.
/// </summary>
enum SculptTool
{
    Raise,

    Lower,

    Smooth,

    SetHeight,
}

/// <summary>
/// What the New Mission prompt resolves to.
/// </summary>
enum StartChoice { Vanilla, Custom, New }

enum RandomTableUnused
{
    CareerSquad,
    HercType,
    LeftBehind,
    AfterGap,
}

enum WriteKind
{
    /// <summary>
    /// Unknown is the default value, so an unset write reads as Unknown.
    /// </summary>
    Unknown,
    Add,
    Subtract,
    Set,
}

enum WriteLayer
{
    Action,
    Objective,
    OutOfAction,
}
