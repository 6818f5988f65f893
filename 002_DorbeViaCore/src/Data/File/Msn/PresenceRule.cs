using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The two independent parts of whether to spawn, every limb of the first of which has to be true for a
/// record: each an ordered run of variable tests joined with and, a record with none always spawning, and a
/// chance the mission states alongside them.
/// </summary>
public sealed class PresenceRule : IEquatable<PresenceRule>
{
    public static PresenceRule Always { get; } = new([], null);

    public PresenceRule(IReadOnlyList<VariableClause> variables, ChanceClause? chance)
    {
        // The rule keeps its own copy, so later changes to the caller's list leave it unchanged.
        Variables = variables.ToArray();
        Chance = chance;
    }

    /// <summary>The variable tests, an empty run meaning the rule spawning unconditionally.</summary>
    public IReadOnlyList<VariableClause> Variables { get; }

    /// <summary>The mission's chance, absent for a spawn with no limit placed on it.</summary>
    public ChanceClause? Chance { get; }

    /// <summary>Whether this rule places the record unconditionally.</summary>
    public bool IsAlways => Variables.Count == 0 && Chance == null;

    /// <summary>Replaces one variable test, leaving the others and the chance untouched.</summary>
    public PresenceRule WithVariable(int index, VariableClause clause)
        => new(Variables.Select((existing, i) => i == index ? clause : existing).ToList(), Chance);

    /// <summary>Appends a variable test behind the ones the mission states.</summary>
    public PresenceRule WithVariableAdded(VariableClause clause) => new([.. Variables, clause], Chance);

    /// <summary>Removes one variable test, leaving the others and the chance untouched.</summary>
    public PresenceRule WithoutVariable(int index)
        => new(Variables.Where((_, i) => i != index).ToList(), Chance);

    /// <summary>Replaces the chance, <c>null</c> meaning the record placed without one.</summary>
    public PresenceRule WithChance(ChanceClause? chance) => new(Variables, chance);

    /// <summary>
    /// Order counts: the same tests in another order make a different rule.
    /// </summary>
    public bool Equals(PresenceRule? other) =>
        other is not null && Chance == other.Chance && Variables.SequenceEqual(other.Variables);

    public override bool Equals(object? obj) => Equals(obj as PresenceRule);

    /// <summary>
    /// A null Chance hashes to 0. The fold follows the order of the tests, so it agrees with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => Variables.Aggregate(Chance.GetHashCode(), HashCode.Combine);
}

/// <summary>One variable test a spawn rule carries, as the file's three words say it.</summary>
public readonly record struct VariableClause(short Variable, short Operator, short Value);

/// <summary>
/// One chance a spawn rule carries, the file's percentage that the record presents in a game on a machine
/// meeting the mission's other conditions: a uniform slice of <b>Bound</b> named by a low and a high word,
/// both inclusive.
/// </summary>
public readonly record struct ChanceClause(short Bound, short Low, short High)
{
    public const short PercentBound = 100;
    public const int MinPercent = 1;
    public const int MaxPercent = 99;

    /// <summary>The clause presenting in <paramref name="percent"/> games in <see cref="PercentBound"/>.</summary>
    public static ChanceClause OfPercent(int percent)
    {
        if (percent is < MinPercent or > MaxPercent)
        {
            throw new ArgumentOutOfRangeException(nameof(percent), percent, $"A chance is {MinPercent} to {MaxPercent}%.");
        }
        // The slice is 0..percent-1 of 100; for example, 30 gives 0..29, thirty values, which is a
        // Share of 0.30.
        return new ChanceClause(PercentBound, 0, (short)(percent - 1));
    }

    /// <summary>The fraction of games presenting on a machine meeting the mission's other conditions.</summary>
    public double Share
    {
        get
        {
            // Both words are read unsigned, so -1 becomes 65535. High is clamped to Bound-1: with
            // Bound 100, Low 0 and High 150, Share is 1.0.
            var low = (ushort)Low;
            var high = Math.Min((ushort)High, Bound - 1);
            // If Bound is below 1, or the slice is empty, Share is 0.
            return Bound >= 1 && high >= low ? (double)(high - low + 1) / Bound : 0;
        }
    }

    /// <summary>The slice as the whole percentage the editor writes, rounded half away from zero.</summary>
    public int Percent => (int)Math.Round(Share * 100, MidpointRounding.AwayFromZero);
}

/// <summary>
/// What one spawn rule reads as and the words that say it. A rule is settable unless an explanation is
/// given why it is fixed.
/// </summary>
public sealed record PresenceReading(PresenceRule Rule, string? WhyFixed, IReadOnlyList<short> Chain)
{
    /// <summary>
    /// Rule is checked for null because the record constructor does not stop a null being passed.
    /// </summary>
    public bool Settable => Rule != null && WhyFixed == null;
}
