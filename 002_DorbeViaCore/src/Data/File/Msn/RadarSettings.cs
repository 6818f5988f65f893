/*
 * Reads a vehicle's MechRadar field through BaseFieldValues, lists its overrides, and sets it,
 * refusing whenever ActionWiring gives a reason for the vehicle's record.
 */
using System;
using System.Collections.Generic;
using DorbeVia.Core.Io.Transform.Common;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>Whether a vehicle has its radar, and where else in the file that is said.</summary>
public static class RadarSettings
{
    /// <summary>
    /// The row passed to ActionWiring when checking the vehicle's record.
    /// </summary>
    private const int HercRow = 12;

    public static bool Current(MissionDocument document, short guid)
        => BaseFieldValues.Current(document, MsnField.MechRadar, guid) != 0;

    public static IReadOnlyList<FieldOverride> Overrides(MissionDocument document, short guid)
        => BaseFieldValues.Overrides(document, MsnField.MechRadar, guid);

    public static string? WhyFixed(MissionDocument document, short guid)
        => ActionWiring.WhyNoObjectAction(document, HercRow, guid);

    public static MsnEdit Set(MissionDocument document, short guid, bool on)
    {
        if (WhyFixed(document, guid) is { } why)
        {
            throw new InvalidOperationException(why);
        }

        // Any nonzero stored value reads as on, and setting writes 1 or 0; the text is passed as
        // BaseFieldValues' refusal for the random-table case.
        return BaseFieldValues.Set(document, MsnField.MechRadar, guid, (short)(on ? 1 : 0),
            "The random table it picks from turns its radar on, so it can't be turned off here.");
    }
}
