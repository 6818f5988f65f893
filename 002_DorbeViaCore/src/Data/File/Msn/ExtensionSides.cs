namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Extension set across a mapper pass.
/// </summary>
/// <param name="Before">The set before the pass.</param>
/// <param name="After">The set after the pass.</param>
internal sealed record ExtensionSides(MissionExtensions Before, MissionExtensions After);
