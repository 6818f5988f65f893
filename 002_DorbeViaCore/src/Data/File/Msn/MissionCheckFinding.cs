namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// One dangling reference or unusable moved entry <see cref="MissionCheck.Check"/> found.
/// </summary>
/// <param name="Kind">The reference at fault, so the editor can be sent to exactly it.</param>
/// <param name="Row">The 1-based row the reference stands on, <see cref="TextRow"/> when it stands in the strings, or <see cref="MissionRow"/> when it stands in the mission's own header.</param>
/// <param name="Key">What <paramref name="Value"/> was looked up as, in the editor's own terms.</param>
/// <param name="Message">What went wrong, in words that name the tag as it is written.</param>
/// <param name="Value">The bad reference itself.</param>
/// <param name="RefersTo">The event number the reference should follow, or null when there is none.</param>
/// <param name="InSomeVersions">Whether the reference is live only in some game versions.</param>
public sealed record MissionCheckFinding(
    MissionCheckKind Kind, int Row, int Key, string Message, int Value = 0, int? RefersTo = null, bool InSomeVersions = false)
{
    /// <summary>
    /// The row a reference in the strings stands on, which is no row at all.
    /// </summary>
    public const int TextRow = 0;

    /// <summary>
    /// The row a reference in the mission's own header stands on, which is no row at all either.
    /// </summary>
    public const int MissionRow = -1;
}
