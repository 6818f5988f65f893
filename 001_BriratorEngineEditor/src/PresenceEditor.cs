using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.World;
using Brirator.Engine.Scene;

namespace Brirator.Engine.Editor;

/// <summary>What removing a record takes with it: the records that name it, and what it is
/// a member of.</summary>
internal sealed record PresenceLosers(DeleteNamers Names, IReadOnlyList<short> MemberOf)
{
    /// <summary>
    /// True when removal would take anything at all, whether namers or memberships.
    /// </summary>
    public bool Any => Names.Any || MemberOf.Count > 0;
}

/// <summary>
/// What is said about – and asked of – a record's own <see cref="PresenceRule"/>, shared
/// by every place that holds such a record.
/// </summary>
internal sealed class PresenceEditor
{
    private const int OrderRow  = 15;
    private const int GroupRow  = 16;

    private readonly MissionDocument _source;
    private readonly MissionIndex    _scene;
    private readonly EditHistory     _history;
    private readonly SceneSync       _sync;
    private readonly ObjectDeleter   _deleter;
    private          Func<string?>?  _requested;     // set by an input, run once per frame
    private          PresenceTarget? _asked;         // the object that asked at that moment

    public PresenceEditor(MissionDocument source, MissionIndex scene, EditHistory history,
                          SceneSync sync, ObjectDeleter deleter, Func<bool> campaign)
    {
        _source  = source;
        _scene   = scene;
        _history = history;
        _sync    = sync;
        _deleter = deleter;
        Campaign = campaign;
    }

    public MissionDocument Source => _source;

    /// <summary>Whether this mission file is one a campaign loads.</summary>
    public Func<bool> Campaign { get; }

    /// <summary>Why the last request failed, or <c>null</c> when it did not.</summary>
    public string? Failure { get; private set; }

    /// <summary>Which object asked for what the failure names.</summary>
    public PresenceTarget? FailureFor { get; private set; }

    /// <summary>Why an object's presence cannot be changed at all, or <c>null</c> when it can.</summary>
    public string? WhyFixed(PresenceTarget target) => RecordConditions.WhyFixed(_source, target);

    /// <summary>Which record a placed SceneObject is, or <c>null</c> for a squad or for one
    /// that is not a record at all.</summary>
    public PresenceTarget? ObjectTarget(SceneObject placed) =>
        _scene.Planned(placed) is {} planned && !planned.Squad
            ? PresenceTarget.Of(planned.Key.Row, planned.Key.Guid) : null;

    /// <summary>A group's presence, or <c>null</c> for the mission's first group.</summary>
    public PresenceTarget? GroupTarget(short group) =>
        _scene.Groups.Count > 0 && _scene.Groups[0].Guid == group ? null : PresenceTarget.Of(GroupRow, group);

    public PresenceTarget OrderTarget(short group, int slot) => PresenceTarget.OrderSlot(group, slot);

    public PresenceTarget ObjectiveTarget(int record) => PresenceTarget.Objective(record);

    /// <summary>Asks for a presence rule to be written to a record.</summary>
    public void RequestRule(PresenceTarget target, PresenceRule rule) =>
        Ask(target, () => PresenceRules.SetRule(_source, target, rule, out _));

    public string? WhyNoMoveToGroup(PresenceTarget member, short group) =>
        RecordConditions.WhyNoMoveToGroup(_source, member, group);

    /// <inheritdoc cref="RecordConditions.MoveToGroup(MissionDocument, PresenceTarget, short)"/>
    public void RequestMoveToGroup(PresenceTarget member, short group) =>
        Ask(member, () => RecordConditions.MoveToGroup(_source, member, group));

    /// <summary>Carries out the pending request, once.</summary>
    public void RunRequest()
    {
        if (_requested is not {} ask) return;
        // Cleared before running, so a request that throws something uncaught is not retried every
        // frame.
        _requested = null;
        FailureFor = _asked;
        // A success writes null here, clearing the failure of any earlier request.
        Failure    = ask();
    }

    /// <summary>What removing the thing would take with it, with the names to say it in.</summary>
    public PresenceLosers? LosersOf(PresenceTarget target)
    {
        var doc   = _source;
        var guid  = RecordConditions.GuidOf(doc, target);
        // A target without a GUID has nothing to report.
        if (guid == -1) return null;

        switch (target.Row)
        {
            // Roster rows also report the records they are members of. Orders and groups report
            // none.
            case >= 12 and <= 14:
                var check = RosterDeletion.Check(doc, target.Row, guid);
                return new PresenceLosers(_deleter.Resolve(doc, check.Namers), check.MemberOf);

            // An order: the records its presence is kept in.
            case OrderRow:
                // An order's presence lives in other records, and those are what removing it would
                // take.
                var records = RecordConditions.Records(doc, target)
                                              .Select(record => record.Record).ToList();
                return new PresenceLosers(_deleter.Resolve(doc, new MsnNamers([], [], records)), []);

            case GroupRow:
                return new PresenceLosers(_deleter.Resolve(doc, RosterDeletion.GroupNamers(doc, guid)), []);

            default:
                return null;
        }
    }

    /// <summary>Asks for a record's presence to be set to one condition.</summary>
    public void Request(PresenceTarget target, short condition) =>
        Ask(target, () => RecordConditions.SetPresence(_source, target, condition, out _));

    // One edit behind the fixed check and a history entry.

    private void Ask(PresenceTarget target, Func<MsnEdit> set)
    {
        // A later request in the same frame replaces this one, and only the last runs. FailureFor
        // takes this target only when it runs.
        _asked = target;
        _requested = () =>
        {
            // The fixed check runs when the request is carried out, so a change after asking still
            // counts.
            if (WhyFixed(target) is {} blocked) return blocked;
            MsnEdit edit;
            try
            {
                // Only these two exception types become a message. Any other propagates out of
                // RunRequest, and nothing is added to the history.
                edit = _sync.Run(set);
            }
            catch (Exception failure) when (failure is InvalidOperationException
                                                    or ArgumentOutOfRangeException)
            {
                return failure.Message;
            }
            // Only a successful edit gets a history entry, so undo never meets a failed one.
            _history.Record(new RecordsEdit(_sync, edit));
            return null;
        };
    }
}

/// <summary>
/// The sentences a <see cref="PresenceRule"/> is spoken in.
/// </summary>
internal static class PresenceSentences
{
    private const int MemberRow = 12;
    private const int GroupRow  = 16;

    /// <summary>What each <see cref="ConditionEditing.Operators"/> entry says as a clause of its
    /// own, in the same order.</summary>
    private static readonly string[] OperatorWords =
        ["is", "is not", "is less than", "is at most", "is more than", "is at least"];

    public static string Operator(short op)
    {
        // Relies on OperatorWords matching the order of ConditionEditing.Operators. An unknown
        // code 7 reads "(code 7)".
        var at = ConditionEditing.Operators.ToList().IndexOf(op);
        return at >= 0 ? OperatorWords[at] : $"(code {op})";
    }

    /// <summary>Whether a record is present in this mission, said plainly.</summary>
    public static string Presence(PresenceRule? rule) => rule switch
    {
        null                   => "Present only in some versions of the mission.",
        { IsAlways: true }     => "Present: always.",
        { Variables.Count: 0 } => "Present " + Clauses(rule) + ".",
        _                      => "Present only when " + Clauses(rule) + ".",
    };

    /// <param name="row">The record's row: only a roster member's chassis is called that.</param>
    public static string Variation(int row, IReadOnlyList<RecordAspect> aspects, PresenceRule? rule)
    {
        var when = Occasion(rule);

        var parts = aspects.Where(aspect => aspect != RecordAspect.Other)
                           .Select(aspect => Aspect(row, aspect)).ToList();
        // Reached when the list is empty or holds only Other.
        if (parts.Count == 0) return "Some of its details change " + when + ".";

        // Details with no name of their own come last, as one.
        if (aspects.Contains(RecordAspect.Other)) parts.Add(("other details", Plural: true));

        // The singulars are only true once every aspect has been named.
        var singular = parts.Count == 1 && !parts[0].Plural;
        // [speed] gives "Its speed changes …", [weapons] gives "Its weapons change …", and [speed,
        // position] gives "Its speed and position change …".
        return $"Its {List(parts.Select(part => part.Label).ToList())} {(singular ? "changes" : "change")} {when}.";
    }

    /// <summary>The "when" of an aspect list — <i>in every version of the mission</i>, or the
    /// clauses of a rule.</summary>
    public static string Occasion(PresenceRule? rule) => rule switch
    {
        null                   => "in some versions of the mission",
        { IsAlways: true }     => "in every version of the mission",
        { Variables.Count: 0 } => Clauses(rule),
        _                      => "when " + Clauses(rule),
    };

    /// <summary>The rule's clauses as they read at a debrief, opening with <em>When</em>.</summary>
    public static string When(PresenceRule? rule) => "When " + Clauses(rule, atDebrief: true);

    private static string Clauses(PresenceRule rule, bool atDebrief = false)
    {
        var clauses = rule.Variables.Select(clause =>
            CampaignVariableLabels.MeaningOf(clause, atDebrief)?.Sentence
                    ?? $"{CampaignVariableLabels.Phrase(clause.Variable, atDebrief)} {Operator(clause.Operator)} {clause.Value}")
            .ToList();
        var occasions = atDebrief ? "debriefs" : "loads";
        // Without a chance, the clauses are just joined with "and".
        if (rule.Chance is not {} chance) return string.Join(" and ", clauses);
        // One clause and 30% read "… is 2, and then in about 30% of those loads". At a debrief,
        // "loads" becomes "debriefs".
        return clauses.Count != 0
            ? $"{string.Join(" and ", clauses)}, and then in about {chance.Percent}% of those {occasions}"
            : $"in about {chance.Percent}% of {occasions}";
    }

    /// <summary>
    /// Needs at least one part. Three parts read "a, b and c".
    /// </summary>
    private static string List(IReadOnlyList<string> parts) => parts.Count == 1
        ? parts[0]
        : string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];

    private static (string Label, bool Plural) Aspect(int row, RecordAspect aspect) => aspect switch
    {
        RecordAspect.Chassis        => (row == MemberRow ? "chassis" : "type", false),
        RecordAspect.Weapons        => ("weapons", true),
        RecordAspect.Missiles       => ("missile guidance", false),
        RecordAspect.Radar          => ("radar setting", false),
        RecordAspect.Speed          => ("speed", false),
        RecordAspect.Position       => ("position", false),
        RecordAspect.Heading        => ("heading", false),
        RecordAspect.StartingState  => ("starting condition", false),

        RecordAspect.Variables      => (row switch {
            MemberRow => "campaign variables set when destroyed or immobilized",
            GroupRow  => "campaign variables set when every member is destroyed or immobilized",
            _         => "campaign variables set when destroyed",
        }, Plural: true),
        RecordAspect.Triggers       => ("triggers fired when engaged or defeated", Plural: true),

        RecordAspect.Members        => ("members", Plural: true),
        RecordAspect.Orders         => ("orders", Plural: true),
        RecordAspect.Formation      => ("formation", false),
        RecordAspect.Route          => ("route", false),
        RecordAspect.Team           => ("team", false),
        RecordAspect.ArrivalTrigger => ("arrival trigger", false),
        RecordAspect.Order          => ("order", false),
        RecordAspect.Target         => ("target", false),
        RecordAspect.EndingTrigger  => ("ending trigger", false),
        RecordAspect.BasePad        => ("base pad", false),

        _                           => ("other details", Plural: true),
    };
}
