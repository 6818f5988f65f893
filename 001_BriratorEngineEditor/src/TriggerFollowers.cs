using System;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Editor;

/// <summary>
/// Wires and unwires the things a trigger fires — a group's deployment, the end of a group's
/// order, a countdown's start — behind one name per link. The command is already the file's edit.
/// </summary>
internal static class TriggerFollowers
{
    /// <summary>Makes the follower fire when <paramref name="trigger"/> fires.</summary>
    /// <returns>The command that does it.</returns>
    public static MsnEdit Add(MissionDocument document, short trigger, TriggerFollower follower)
        => Set(document, follower, trigger);

    /// <summary>Stops the follower from being fired at all.</summary>
    public static MsnEdit Remove(MissionDocument document, TriggerFollower follower)
        => Set(document, follower, -1);

    /// <summary>Why a link won't be made, or <c>null</c> — for the line that explains the <c>[?]</c>.</summary>
    public static string? WhyNoAdd(MissionDocument document, TriggerFollower follower)
        => follower is BringsInGroup brings ? ActionWiring.WhyNoDeployment(document, brings.Group) : null;

    /// <summary>Points the link at <paramref name="trigger"/> — or at none, for a removal.</summary>
    private static MsnEdit Set(MissionDocument document, TriggerFollower follower, short trigger) => follower switch
    {
        BringsInGroup brings => ActionWiring.SetDeployment(document, brings.Group, trigger),
        EndsOrder ends => GroupOrders.SetAction(document, ends.Group, ends.Slot, trigger),
        StartsCountdown countdown => TimerEditing.SetStart(document, countdown.Countdown, trigger),
        _ => throw new ArgumentOutOfRangeException(nameof(follower), follower, "No such link.")
    };
}
