namespace Brirator.Engine.Editor;

/// <summary>Where a condition group is used: the uses listed, and how many templates use it.</summary>
internal sealed record ConditionUses(IReadOnlyList<ConditionUse> Shown, int Templates)
{
    /// <summary>
    /// A group used only by templates still counts as used.
    /// </summary>
    public bool Any => Shown.Count > 0 || Templates > 0;
}
