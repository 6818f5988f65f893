namespace Brirator.Engine.Editor;

/// <summary>What stands in the way of deleting a trigger: a reason that rules it out, or what still references it — the countdowns,
/// groups and objects it starts, the group orders it ends, templates of random tables, and orders no group runs.</summary>
internal sealed record TriggerDeleteBlockers(string? Fixed, IReadOnlyList<short> Countdowns, IReadOnlyList<short> Groups,
    IReadOnlyList<ObjectKey> Objects, IReadOnlyList<EndsOrder> Orders, int Templates, int UnrunOrders)
{
    /// <summary>Deletable only when there is no reason and nothing references it.</summary>
    public bool None => Fixed is null && Countdowns.Count == 0 && Groups.Count == 0 && Objects.Count == 0
        && Orders.Count == 0 && Templates == 0 && UnrunOrders == 0;

    public static TriggerDeleteBlockers Because(string reason) => new(reason, [], [], [], [], 0, 0);
}
