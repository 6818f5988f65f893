using System.Collections.Generic;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Everything one row of the action table can start: the countdowns it fires, the placed things
/// it engages or clears, and the things that follow it. Pure: a ready list from a <see cref="LayoutPlan"/>.
/// </summary>
/// <param name="FiringCountdowns">Countdowns this trigger starts when it fires.</param>
/// <param name="Engaged">Placed units and squads this trigger engages when it fires.</param>
/// <param name="Defeated">Placed units and squads this trigger clears when it fires.</param>
/// <param name="Follows">Everything that fires when this trigger fires, in order.</param>
internal sealed record TriggerLinks(
    IReadOnlyList<short> FiringCountdowns,
    IReadOnlyList<ObjectKey> Engaged,
    IReadOnlyList<ObjectKey> Defeated,
    IReadOnlyList<TriggerFollower> Follows)
{
    /// <summary>The links of a trigger that fires nothing.</summary>
    public static TriggerLinks None { get; }
        = new([], [], [], []);

    /// <summary>Whether this trigger fires anything besides its followers.</summary>
    public bool FiredOtherwise => FiringCountdowns.Count > 0 || Engaged.Count > 0 || Defeated.Count > 0;
}

/// <summary>
/// Reads which things each action-table row is wired to, from a layout plan.
/// </summary>
internal static class TriggerWiring
{
    /// <summary>The layout row that holds the action table.</summary>
    private const int ActionRow = 10;

    /// <summary>Fills in the link of every row, in one pass over the placements and timers.</summary>
    public static IReadOnlyDictionary<short, TriggerLinks> Build(LayoutPlan plan)
    {
        MissionLayout layout = plan.Layout;
        Dictionary<short, Builder> links = [];
        foreach (LayoutEntry<ActionTimer30> countdown in layout.Entries<ActionTimer30>())
        {
            // A timer that names the same trigger twice is filed under it once. A -1 or a
            // reference to a missing action row is dropped before that.
            foreach (short trigger in countdown.Fields.SequenceRefs.Where(IsFiring).Distinct())
            {
                Builder(trigger).Firing.Add(countdown.Guid);
            }
        }

        foreach (PlannedObject placed in plan.Objects.Where(placed => !placed.Squad))
        { // An individual is wired through its roster entry.
            // No entry, or an entry of none of the three roster types, gives (-1, -1). IsFiring
            // rejects that, so the placement links to nothing.
            MechRosterEntry144? mech = layout.Entry(placed.Key.Row, placed.Key.Guid)?.Fields as MechRosterEntry144;
            (short Engagement, short Defeat) actions = mech is not null
                ? (mech.EngagementActionRef, mech.DefeatActionRef)
                : layout.Entry(placed.Key.Row, placed.Key.Guid)?.Fields is FlyerRosterEntry102 flyer
                    ? (flyer.EngagementActionRef, flyer.DefeatActionRef)
                    : layout.Entry(placed.Key.Row, placed.Key.Guid)?.Fields is BaseRosterEntry62 structure
                        ? (structure.EngagementActionRef, structure.DefeatActionRef)
                        : ((short)-1, (short)-1);
            // Engagement and defeat are checked apart, so one placement may be listed under two
            // triggers, or twice under one.
            if (IsFiring(actions.Engagement))
            {
                Builder(actions.Engagement).Engaged.Add(placed.Key);
            }

            if (IsFiring(actions.Defeat))
            {
                Builder(actions.Defeat).Defeated.Add(placed.Key);
            }
        }

        foreach (PlannedGroup group in plan.Groups.Where(group => IsFiring(group.DeploymentAction)))
        { // The action that brings the group in.
            Builder(group.DeploymentAction).Groups.Add(new BringsInGroup(group.Guid));
        }

        foreach (PlannedGroup group in plan.Groups)
        {
            for (int slot = 0; slot < group.Orders.Count; slot++)
            {
                // -1 marks an empty order slot. The slot stays the list index, so EndsOrder names
                // the exact slot even past empty ones.
                if (group.Orders[slot] != -1
                    && layout.Entry<MissionOrder22>(group.Orders[slot])?.Fields is { } order
                    && IsFiring(order.ActionRef))
                { // The action that ends the order.
                    Builder(order.ActionRef).Orders.Add(new EndsOrder(group.Guid, slot));
                }
            }
        }

        // PrimaryActionRef feeds Follows, while SequenceRefs in the first pass feed
        // FiringCountdowns, so one timer may show up under two triggers.
        foreach (LayoutEntry<ActionTimer30> countdown in layout.Entries<ActionTimer30>()
            .Where(countdown => IsFiring(countdown.Fields.PrimaryActionRef)))
        { // The action that starts the countdown.
            Builder(countdown.Fields.PrimaryActionRef).Countdowns.Add(new StartsCountdown(countdown.Guid));
        }

        // Only a trigger that gained a link gets a key, so an absent key means that trigger has no
        // links.
        return links.ToDictionary(pair => pair.Key, pair => pair.Value.Links());

        Builder Builder(short trigger)
        {
            if (!links.TryGetValue(trigger, out Builder? builder))
            {
                links[trigger] = builder = new Builder();
            }

            return builder;
        }

        // -1 means no action. A reference to an action row that is not in the layout also counts
        // as not firing, so it never creates a key.
        bool IsFiring(short trigger)
            => trigger != -1 && layout.Entry(ActionRow, trigger) is not null;
    }

    /// <summary>What fills a link column one entry at a time — frozen when it is read out.</summary>
    private sealed class Builder
    {
        public List<short> Firing { get; } = [];
        public List<ObjectKey> Engaged { get; } = [];
        public List<ObjectKey> Defeated { get; } = [];
        public List<TriggerFollower> Groups { get; } = [];
        public List<TriggerFollower> Orders { get; } = [];
        public List<TriggerFollower> Countdowns { get; } = [];

        /// <summary>
        /// Called only after every pass in Build. The first three lists go into the result as they
        /// are, without a copy.
        /// </summary>
        public TriggerLinks Links()
        {
            // Group deployments first, then the orders it ends, then the countdowns it starts.
            return new TriggerLinks(Firing, Engaged, Defeated, [.. Groups, .. Orders, .. Countdowns]);
        }
    }
}
