using System;
using System.Collections.Generic;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The starting condition of a HERC or a ground vehicle: the health it enters play with, in percent. Actions may
/// override it, and where one does the editor cannot change it.
/// </summary>
public static class StartingConditions
{
    /// <summary>Whether a roster carries a starting condition: the mech roster and the base and vehicle roster.</summary>
    public static bool Carries(int row) => row == 12 || row == 14;

    /// <summary>The starting conditions an action gives a vehicle, each with what it was instead, or none.</summary>
    /// <remarks>Empty where the action sets none, the usual case.</remarks>
    public static IReadOnlyList<FieldOverride> Overrides(MissionDocument document, int row, short guid) =>
        BaseFieldValues.Overrides(document, MsnField.StartingCondition(row), guid);

    /// <summary>The starting condition it arrives with, steered by actions, the editor's pick where none has.</summary>
    public static short Current(MissionDocument document, int row, short guid) =>
        BaseFieldValues.Current(document, MsnField.StartingCondition(row), guid);

    /// <summary>Why a vehicle's starting condition cannot be changed, null where it can.</summary>
    public static string? WhyFixed(MissionDocument document, int row, short guid)
    {
        // Any roster other than 12 or 14 is a caller error and throws, rather than returning a
        // reason to show.
        if (!Carries(row))
        {
            throw new ArgumentOutOfRangeException(
                nameof(row), row, "Rows 12 and 14 carry a starting condition.");
        }

        // Where an action sets the starting condition, the value it sets is the one the vehicle
        // arrives with, so the editor's is refused.
        return ActionWiring.WhyNoObjectAction(document, row, guid);
    }

    /// <summary>Sets a vehicle's starting condition.</summary>
    public static MsnEdit Set(MissionDocument document, int row, short guid, short value)
    {
        var why = WhyFixed(document, row, guid);
        if (why is not null)
        {
            throw new InvalidOperationException(why);
        }

        // The message is for the case where the vehicle's random table would give it another value
        // than the one set here.
        return BaseFieldValues.Set(document, MsnField.StartingCondition(row), guid, value,
            "The random table it picks from gives it another starting condition, so it can't be set to " + value
                + "% here.");
    }
}
