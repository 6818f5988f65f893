namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Edits what fires a mission's objects, and how a mission deploys its
/// vehicles.
///
/// A group drops in when its own
/// <see cref="MissionGroup164.DeploymentActionRef"/> fires, and one group is
/// named as the player's squad (<see cref="SquadRoster"/>). The actions
/// themselves are <see cref="ActionEditing"/>'s, which reports
/// <see cref="ActionEditing.Namers(MissionDocument,short)"/> next to them.
///
/// These write one field each, so a roster's word and
/// what the engine starts it from are the same number, never a copy.
/// </summary>
public static class ActionWiring
{
    /// <summary>Row 10, the triggers.</summary>
    private const int ActionRow = 10;

    /// <summary>Row 12, the mec roster.</summary>
    private const int MechRow = 12;

    /// <summary>Row 16, the groups.</summary>
    private const int GroupRow = 16;

    /// <summary>
    /// Why <paramref name="group"/> cannot be deployed by a trigger, or
    /// <c>null</c> when it can.
    ///
    /// The player's squad is in the mission from the start and cannot be
    /// deployed any other way.
    /// </summary>
    public static string? WhyNoDeployment(MissionDocument document, short group)
    {
        // A group missing from row 16 is refused before the squad is compared.
        if (document.Layout.Entry(GroupRow, group) == null)
            return $"The mission has no group {group}.";

        // Only the squad is refused. Any other group may be deployed.
        return group == SquadRoster.Squad(document)
            ? "The player's squad is in the mission from the start."
            : null;
    }

    /// <summary>Chooses the trigger that drops <paramref name="group"/> in, -1 for none.</summary>
    public static MsnEdit SetDeployment(MissionDocument document, short group, short action)
    {
        if (WhyNoDeployment(document, group) is { } why)
            throw new InvalidOperationException(why);

        // -1 passes, so this also clears the deployment.
        CheckAction(document, action);
        return document.Change(() => document.SetField(MsnField.GroupDeployment, group, action));
    }

    /// <summary>Why this roster's entry cannot take an action, or <c>null</c>.</summary>
    public static string? WhyNoObjectAction(MissionDocument document, int row, short guid)
    {
        // A row outside the rosters is a caller error and throws. A missing record only returns a
        // reason.
        if (row is < MechRow or > 14)
            throw new ArgumentOutOfRangeException(nameof(row), row, $"Rows {MechRow} to 14 are the rosters.");

        if (document.Layout.Entry(row, guid) == null)
            return "It is not in the mission.";

        // A machine of the player's squad is built from player.mec, not from the roster.
        var squad = SquadRoster.Squad(document);
        // Only mec entries can be in the squad, and -1 means no squad, so the group lookup is
        // skipped then.
        return row == MechRow && squad != -1
            && (document.Mission.Groups ?? []).Any(@record => @record.GUID == squad && @record.MemberRefs.Contains(guid))
            ? "A machine of the player's squad is built from player.mec, not its record."
            : null;
    }

    /// <summary>Why the field cannot be taken off a record a template supplies.</summary>
    public static string? WhyNoNone(MissionDocument document, MsnField field, short guid) =>
        document.Layout.Entry(field.Row, guid) != null && document.SuppliedByTemplate(field, guid)
            ? "A random table supplies it, so it cannot be taken away."
            : null;

    /// <summary>
    /// Chooses the trigger that engages, or relieves, a roster entry, -1 for
    /// none unless a random table supplies it.
    /// </summary>
    public static MsnEdit SetObjectAction(MissionDocument document, int row, short guid, bool defeated, short action)
    {
        if (WhyNoObjectAction(document, row, guid) is { } why)
            throw new InvalidOperationException(why);

        var field = MsnField.RosterAction(row, defeated);

        // Only clearing is checked against a template. Pointing at a trigger is allowed either
        // way.
        if (action == -1 && WhyNoNone(document, field, guid) is { } refusal)
            throw new InvalidOperationException(refusal);

        CheckAction(document, action);
        return document.Change(() => document.SetField(field, guid, action));
    }

    /// <summary>The engine refuses a pointer outside the table it indexes, no matter what it points at.</summary>
    internal static void CheckAction(MissionDocument document, short action)
    {
        // -1 is none and is always accepted.
        if (action != -1 && document.Layout.Entry(ActionRow, action) == null)
            throw new InvalidOperationException("That trigger is not in the mission.");
    }
}
