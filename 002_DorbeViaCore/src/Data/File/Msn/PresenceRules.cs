/*
 * Turns the chain of condition records a target points at into a PresenceRule of variable tests
 * plus an optional chance, and writes such a rule back. ReadCondition walks from the head, first
 * an optional probability-range record and its draw, then comparison records through each
 * ConditionRef, and refuses any chain it cannot show as one rule. Read applies this to the one
 * condition shared by all the target's records and marks chances that other records also use.
 * SetRule checks WhyFixed and the rule's ranges first. Then, in one document change, it reuses or
 * adds tests, writes or rewrites the chance, points the target at the new head and removes old
 * chain records that nothing names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;
using Record = DorbeVia.Core.Io.Transform.Msn14.MissionCondition14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Clauses the chain editor is shown for a record, and the same clauses written back.
/// <para>
/// Writing is refused where a record in the chain is carried more than once in the file,
/// is the template of a random table, or shares its roll with other records.
/// </para>
/// </summary>
public static class PresenceRules
{
    /// <summary>
    /// The file row that holds condition records; every record here is found, added, rewritten or
    /// removed in it, and Read uses it to name the range record as the draw's expected namer.
    /// </summary>
    private const int Row = 1;

    /// <summary>
    /// Refusals handed back in PresenceReading: Missing, Twice, Template and Unknown come from Why,
    /// Never from a broken or looping chain, and Shared and Differs from Read.
    /// </summary>
    private const string Missing = "It depends on a condition the mission does not have, so it is never present.";
    private const string Twice = "A rule it depends on is carried twice in the file, so it is set under Advanced.";
    private const string Template = "It is a template of a random table, so it is set under Advanced.";
    private const string Shared = "It shares its roll with other records, so its chance is set under Advanced.";
    private const string Unknown = "Its rule is of a kind these clauses cannot show, so it is set under Advanced.";
    private const string Never = "One of its tests never holds, so it is set under Advanced.";
    private const string Differs =
        "Its details change between versions of the mission, so its presence cannot be set as one rule.";

    /// <summary>What the condition <paramref name="condition"/> means when a record points at it.</summary>
    public static PresenceReading ReadCondition(MissionDocument document, short condition)
    {
        // chain collects GUIDs head first: the range record and its draw when there is a chance,
        // then each comparison. Read and SetRule rely on Chain[0] and Chain[1] being range and
        // draw.
        List<short> chain = [];
        List<VariableClause> tests = [];
        ChanceClause? chance = null;

        short at = condition;
        // Only a head that exists and is a probability-range record starts the chance branch; any
        // other head, including -1 for no condition, goes straight to the comparison walk.
        if (at != -1 && ConditionEditing.IndexOf(document, at) is not null
            && ConditionEditing.Record(document, at).Type == RecordType.ProbabilityRange)
        {
            string? refusal = Why(document, at);
            if (refusal is not null)
            {
                return new PresenceReading(null, refusal, chain);
            }

            Record descends = ConditionEditing.Record(document, at);
            Record? drawn = ConditionEditing.ParentOf(document, at);
            if (drawn is null || drawn.Type != RecordType.DrawsBetweenTwoNumbers)
            {
                return new PresenceReading(null, Unknown, chain);
            }

            string? drawnRefusal = Why(document, drawn.GUID);
            if (drawnRefusal is not null)
            {
                return new PresenceReading(null, drawnRefusal, chain);
            }

            chance = new ChanceClause(drawn.FlagIndexOrRangeLower, descends.FlagIndexOrRangeLower,
                descends.OperatorOrRangeUpperOrResult);
            chain.Add(at);
            chain.Add(drawn.GUID);

            // The chance's own requirement becomes the start of the comparison walk; a requirement
            // that is missing or not earlier in the file means the record is never present.
            if (Requirement(document, drawn) is not { } required)
            {
                return new PresenceReading(null, Never, chain);
            }

            at = required;
        }

        while (at != -1)
        {
            // A GUID met twice means the chain loops, so it is refused instead of walked forever.
            if (chain.Contains(at))
            {
                return new PresenceReading(null, Never, chain);
            }

            if (Why(document, at) is { } comparisonRefusal)
            {
                return new PresenceReading(null, comparisonRefusal, chain);
            }

            Record comparison = ConditionEditing.Record(document, at);
            if (comparison.Type != RecordType.Comparison)
            {
                return new PresenceReading(null, Unknown, chain);
            }

            // An operator with no text, or a requirement that is missing or not earlier, counts as
            // a test that never holds.
            if (ConditionEditing.OperatorText(comparison.OperatorOrRangeUpperOrResult) is null
                || Requirement(document, comparison) is not { } requiredComparison)
            {
                return new PresenceReading(null, Never, chain);
            }

            tests.Add(new VariableClause(comparison.FlagIndexOrRangeLower, comparison.OperatorOrRangeUpperOrResult,
                comparison.ComparisonOperand));
            chain.Add(at);
            at = requiredComparison;
        }

        // The walk runs from head towards root, so reversing puts the first-required test first;
        // SetRule chains clauses in that order, each requiring the one before.
        tests.Reverse();
        return new PresenceReading(new PresenceRule(tests, chance), null, chain);
    }

    /// <summary>Where <paramref name="target"/> turns up in the file, and what they mean.</summary>
    public static PresenceReading Read(MissionDocument document, PresenceTarget target)
    {
        IReadOnlyList<PresenceRecord> places = RecordConditions.Records(document, target);
        if (places.Count == 0)
        {
            return new PresenceReading(null, RecordConditions.Gone(target), []);
        }

        // Every place must point at the same condition, otherwise versions differ and no single
        // rule can be shown.
        if (RecordConditions.Shared(document, target) is not { } shared)
        {
            return new PresenceReading(null, Differs, []);
        }

        PresenceReading reading = ReadCondition(document, shared);
        if (reading.Rule?.Chance is null)
        {
            return reading;
        }

        // The chance is unshared only when no text and no record outside the target's places names
        // the range record, and the draw is named solely by that range record. Otherwise the rule
        // is kept but marked Shared, which blocks editing.
        HashSet<MsnRecordId> found = places.Select(record => record.Record).ToHashSet();
        ConditionNamers range = ConditionEditing.Namers(document, reading.Chain[0]);
        ConditionNamers draw = ConditionEditing.Namers(document, reading.Chain[1]);
        int rangeRow = ConditionEditing.IndexOf(document, reading.Chain[0])!.Value;
        bool unshared = range.Text.Count == 0 && range.Records.All(found.Contains)
            && draw.Text.Count == 0 && draw.Records.SequenceEqual([new MsnRecordId(Row, rangeRow)]);
        return unshared ? reading : reading with { WhyFixed = Shared };
    }

    /// <summary>Why <paramref name="target"/> cannot have its presence set as one rule.</summary>
    public static string? WhyFixed(MissionDocument document, PresenceTarget target)
        => RecordConditions.WhyFixed(document, target) ?? Read(document, target).WhyFixed;

    /// <summary>
    /// Makes <paramref name="target"/> present as <paramref name="rule"/> describes,
    /// re-using tests the file already has.
    /// </summary>
    public static MsnEdit SetRule(MissionDocument document, PresenceTarget target, PresenceRule rule, out short written)
    {
        if (WhyFixed(document, target) is { } why)
        {
            throw new InvalidOperationException(why);
        }

        foreach (VariableClause clause in rule.Variables)
        {
            // Example: a clause testing variable 1000, or using an operator not in
            // ConditionEditing.Operators, throws here before any record is touched.
            if (clause.Variable is < 0 or >= 1000
                || !ConditionEditing.Operators.Contains(clause.Operator))
            {
                throw new ArgumentOutOfRangeException(nameof(rule), clause,
                    $"A campaign variable is 0 to {999}, tested by a known operator.");
            }
        }

        if (rule.Chance is { } stated && stated.Bound < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(rule), rule.Chance,
                $"A roll is below 1 to {short.MaxValue}.");
        }

        PresenceReading old = Read(document, target);
        short guid = -1;
        MsnEdit edit = document.Change(() =>
        {
            // The old draw and range records are reused only when both the old and the new rule
            // have a chance; scope is then the old draw's GUID.
            bool kept = rule.Chance is not null && old.Rule!.Chance is not null;
            short scope = kept ? old.Chain[1] : (short)-1;
            short requires = -1;
            foreach (VariableClause clause in rule.Variables)
            {
                // With a kept chance, tests must sit before the draw, so the insertion point is
                // re-read on each pass because inserts shift it. Example: draw at 8, a test
                // inserted at 8, the draw moves to 9.
                int before = kept ? ConditionEditing.IndexOf(document, scope)!.Value : ConditionEditing.Records(document).Length;
                // Each clause requires the test made for the clause before it, starting from -1,
                // so an existing test is reused only if it already hangs off that same
                // predecessor.
                requires = FindTest(document, clause, requires, before)
                    ?? AddTest(document, clause, requires, before);
            }

            short head = requires;
            if (rule.Chance is { } chance)
            {
                head = kept ? RewriteChance(document, old.Chain[0], scope, chance, requires) : AddChance(document, chance, requires);
            }

            // The target is pointed at the new head before any old record is removed, so the old
            // head has already lost the target's reference when it is checked.
            guid = RecordConditions.Write(document, target, head);
            // Old chain records are checked head first and removed only once nothing names them,
            // so records that other chains use or that the new rule reused stay.
            foreach (short dead in old.Chain)
            {
                if (ConditionEditing.IndexOf(document, dead) is not null
                    && !ConditionEditing.Namers(document, dead).Any)
                {
                    document.Remove(Row, dead);
                }
            }
        });
        written = guid;
        return edit;
    }

    /// <summary>Why the condition <paramref name="guid"/> cannot be part of a chain to be set.</summary>
    private static string? Why(MissionDocument document, short guid)
    {
        // Refusals are checked in this order: missing, duplicated GUID, random-table template,
        // then any other ConditionEditing reason, reported as Unknown.
        if (ConditionEditing.IndexOf(document, guid) is null)
        {
            return Missing;
        }

        if (ConditionEditing.Records(document).Count(record => record.GUID == guid) > 1)
        {
            return Twice;
        }

        return ConditionEditing.InRandomTable(document, guid)
            ? Template
            : ConditionEditing.WhyFixed(document, guid) is null ? null : Unknown;
    }

    /// <summary>
    /// Returns -1 when nothing is required, the ConditionRef when that record sits earlier in the
    /// file, and null otherwise. Example: a record at index 5 requiring index 3 gives that GUID;
    /// requiring index 7 gives null.
    /// </summary>
    private static short? Requirement(MissionDocument document, Record record)
    {
        if (record.ConditionRef == -1)
        {
            return -1;
        }

        // A record is tested only after the one it depends on, and the refusal in both
        // directions is the same one: a record is refused to depend on itself and on a
        // record depending on it.
        return ConditionEditing.IndexOf(document, record.ConditionRef) is { } at
            && at < ConditionEditing.IndexOf(document, record.GUID)!.Value ? record.ConditionRef : null;
    }

    private static short? FindTest(MissionDocument document, VariableClause clause, short requires, int before)
    {
        Record[] records = ConditionEditing.Records(document);
        // The search runs from just after the required test up to the insertion point, so a reused
        // test sits where a new one would. Duplicated GUIDs are skipped because Why refuses them.
        int start = requires == -1 ? -1 : ConditionEditing.IndexOf(document, requires)!.Value;
        for (int at = start + 1; at < before && at < records.Length; at++)
        {
            Record record = records[at];
            if (record.GUID != -1 && record.Type == RecordType.Comparison && record.ConditionRef == requires
                && record.FlagIndexOrRangeLower == clause.Variable
                && record.OperatorOrRangeUpperOrResult == clause.Operator
                && record.ComparisonOperand == clause.Value
                && records.Count(other => other.GUID == record.GUID) == 1)
            {
                return record.GUID;
            }
        }

        return null;
    }

    private static short AddTest(MissionDocument document, VariableClause clause, short requires, int at)
        => Add(document, at, new Record
        {
            ConditionRef = requires,
            Type = RecordType.Comparison,
            FlagIndexOrRangeLower = clause.Variable,
            OperatorOrRangeUpperOrResult = clause.Operator,
            ComparisonOperand = clause.Value,
        });

    /// <summary>
    /// Appends the draw and then the range right after it, with the range requiring the draw and
    /// the draw requiring the last test. The range's GUID is returned as the new head.
    /// </summary>
    private static short AddChance(MissionDocument document, ChanceClause chance, short requires)
    {
        int at = ConditionEditing.Records(document).Length;
        short range = Add(document, at, new Record
        {
            ConditionRef = requires,
            Type = RecordType.DrawsBetweenTwoNumbers,
            FlagIndexOrRangeLower = chance.Bound,
        });
        return Add(document, at + 1, new Record
        {
            ConditionRef = range,
            Type = RecordType.ProbabilityRange,
            FlagIndexOrRangeLower = chance.Low,
            OperatorOrRangeUpperOrResult = chance.High,
        });
    }

    /// <summary>
    /// Replaces a stored chance in place, rewriting only the records whose numbers change.
    /// The records stay where the file has them.
    /// </summary>
    private static short RewriteChance(MissionDocument document, short range, short draw, ChanceClause chance, short requires)
    {
        Record drawn = ConditionEditing.Record(document, draw);
        // Each record is rewritten only when its numbers or its requirement differ, so an
        // unchanged chance leaves the file unchanged.
        if (drawn.FlagIndexOrRangeLower != chance.Bound || drawn.ConditionRef != requires)
        {
            document.Rewrite<Record>(Row, ConditionEditing.IndexOf(document, draw)!.Value, record =>
            {
                record.FlagIndexOrRangeLower = chance.Bound;
                record.ConditionRef = requires;
            });
        }

        Record rang = ConditionEditing.Record(document, range);
        if (rang.FlagIndexOrRangeLower != chance.Low || rang.OperatorOrRangeUpperOrResult != chance.High)
        {
            document.Rewrite<Record>(Row, ConditionEditing.IndexOf(document, range)!.Value, record =>
            {
                record.FlagIndexOrRangeLower = chance.Low;
                record.OperatorOrRangeUpperOrResult = chance.High;
            });
        }

        return range;
    }

    private static short Add(MissionDocument document, int at, Record record)
    {
        record.LatestDraw = 0;
        Record[] all = ConditionEditing.Records(document);
        // An insert at or past the end becomes an append, with the GUID chosen by the document.
        // Inside the row, the new record takes one above the highest GUID: 0, 1 and 4 give 5, and
        // a highest of short.MaxValue throws instead of overflowing.
        if (at >= all.Length)
        {
            document.Append(Row, record, out short guid);
            return guid;
        }

        short highest = all.Select(existing => existing.GUID).DefaultIfEmpty((short)-1).Max();
        if (highest == short.MaxValue)
        {
            throw new InvalidOperationException($"Row {Row}'s GUIDs already reach {short.MaxValue}.");
        }

        record.GUID = (short)(highest + 1);
        document.Insert(Row, at, record);
        return record.GUID;
    }
}
