/*
 * Says why a route cannot be deleted: a fixed reason, the records the deleter resolved, and the
 * group GUIDs. None is true only when all three are empty.
 */
namespace Brirator.Engine.Editor;

internal sealed record RouteDeleteBlockers(string? Fixed, DeleteNamers Names, IReadOnlyList<short> Groups)
{
    public bool None => Fixed == null && !Names.Any && Groups.Count == 0;

    public static RouteDeleteBlockers Because(string reason)
    {
        return new RouteDeleteBlockers(reason, DeleteNamers.None, Array.Empty<short>());
    }
}
