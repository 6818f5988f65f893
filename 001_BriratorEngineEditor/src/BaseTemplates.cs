/*
 * Holds a fixed list of base layouts the editor can offer. Each layout pairs a display name with a
 * formation id and the structure type ids.
 */
namespace Brirator.Engine.Editor;

// A layout worth laying at once: the structures of a base, its formation and the types in the order their records stand.
internal sealed record BaseTemplate(string Name, int FormationId, IReadOnlyList<int> Types);

internal static class BaseTemplates
{
    /// <summary>
    /// Built once when the type is first used. Entries keep the listed order, and each Types list
    /// keeps its record order, where a repeated id means several structures of that type.
    /// </summary>
    public static IReadOnlyList<BaseTemplate> All { get; } =
    [
        new("Refinery with fuel tanks", 5, [31, 35, 39, 39, 39, 35, 15, 15, 15, 39, 39, 35]),
        new("Cybrid core compound", 7, [36, 38, 37, 38, 37, 38, 37, 39, 35, 35, 40, 32, 39, 30, 32]),
        new("Power station depot", 8, [11, 16, 19, 19, 45, 45, 9, 11]),
        new("Power station and refineries", 9, [33, 41, 41, 41, 39, 39, 31, 31, 31, 14, 14]),
        new("Mining facility", 10, [2, 19, 2, 19, 0, 0, 0]),
        new("Hangar base", 11, [11, 18, 18, 47, 19, 19, 8, 4, 4, 8]),
        new("Bunker base", 12, [17, 18, 18, 18, 11, 16, 3, 8, 8, 19, 6, 11]),
        new("Listening post", 13, [5, 8, 45, 18, 19, 18, 8]),
        new("Herc factory", 14, [46, 1, 1, 3, 3, 19, 19, 0, 0, 0]),
        new("Small Cybrid compound", 15, [37, 38, 37, 32, 39, 35, 32, 56, 55]),
        new("Large Cybrid mine", 16, [32, 36, 36, 26, 26, 39, 39, 39, 35, 32]),
    ];
}
