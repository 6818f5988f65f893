using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>A reference to a trigger, named for the panel it belongs in.</summary>
internal abstract record TriggerFollower;

/// <summary>"Completing the group will bring in [group]".</summary>
internal sealed record BringsInGroup(short Group) : TriggerFollower;

/// <summary>"End of [order] order of [group]" -- a random group's Ends; the slot counts from 0.</summary>
internal sealed record EndsOrder(short Group, int Slot) : TriggerFollower;

/// <summary>"Starting [countdown]" -- a group's countdown, or a trigger timer's own.</summary>
internal sealed record StartsCountdown(short Countdown) : TriggerFollower;
