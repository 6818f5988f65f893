using System;
using System.Linq;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// Convoys of ground vehicles: groups of member kind 2 whose members stand on the base and vehicle roster 14.
/// A convoy holds up to four vehicles.
/// </summary>
public static class VehicleGroups
{
    /// <summary>The last place a vehicle can join a convoy at: places 0 to 3.</summary>
    public const int LastJoinSlot = 3;

    /// <summary>The travel speed a new convoy is given.</summary>
    public const short Travel = 5;

    /// <summary>The paint a new convoy is given.</summary>
    private const short PaintsGround = 0;

    /// <summary>The base and vehicle roster.</summary>
    private const int BaseRow = 14;

    /// <summary>The member kind of a convoy.</summary>
    private const short BaseRoster = 2;

    /// <summary>Full health.</summary>
    private const short StartingCondition = 100;

    /// <summary>A new ground vehicle's record: full health, on no point and no heading.</summary>
    public static BaseRosterEntry62 Machine(short type) => new()
    {
        GUID = -1,
        ConditionRef = -1,
        RandomTableKey = -1,
        Unk06 = -1,
        TypeIndex = type,
        PositionRef = -1,
        HeadingRef = -1,
        PairCount = 0,
        OutOfActionReport = NewGroups.Unset(20),
        EngagementActionRef = -1,
        DefeatActionRef = -1,
        StartingCondition = StartingCondition,
    };

    /// <summary>Why no vehicle can be added, null where one can.</summary>
    public static string? WhyNoAdd(MissionDocument document) => RosterLimits.WhyNoRoom(document.Layout, BaseRow, 1);

    /// <summary>Appends the vehicle and a new convoy holding it, at <paramref name="x"/> and <paramref name="y"/> for that side.</summary>
    public static MsnEdit Create(
        MissionDocument document,
        BaseRosterEntry62 vehicle,
        short side,
        int x,
        int y,
        out short guid,
        out short group)
    {
        // Roster 14 needs room for one more record before a convoy is made.
        var why = WhyNoAdd(document);
        if (why is not null)
        {
            throw new InvalidOperationException(why);
        }

        // A new convoy gets travel speed 5 and paint 0.
        return NewGroups.Create(document, BaseRow, vehicle, BaseRoster, side, x, y, Travel, -1, -1, PaintsGround, out guid, out group);
    }

    /// <summary>Whether a group is a convoy: member kind 2, its first vehicle of a ground type.</summary>
    /// <remarks><paramref name="isGroundVehicle"/> tests the type of the group's first member on the roster.</remarks>
    public static bool IsConvoy(MissionDocument document, short group, Func<int, bool> isGroundVehicle)
    {
        // A missing group, or a group of another member kind, is not a convoy.
        if (document.Layout.Entry<MissionGroup164>(group)?.Fields is not { MemberKind: BaseRoster } record)
        {
            return false;
        }

        // Takes the first member that resolves on roster 14, skipping -1 and dangling references;
        // a group with none is not a convoy.
        var first = record.MemberRefs.Select(member => document.Layout.Entry<BaseRosterEntry62>(member))
            .FirstOrDefault(entry => entry is not null);
        return first is not null && isGroundVehicle(first.Fields.TypeIndex);
    }

    /// <summary>Why a vehicle can't join the convoy, null where it can.</summary>
    public static string? WhyNoJoin(MissionDocument document, short group, Func<int, bool> isGroundVehicle) =>
        IsConvoy(document, group, isGroundVehicle)
            ? NewGroups.WhyNoJoin(document, group, BaseRoster, LastJoinSlot, "It is not a convoy.",
                "The convoy has places for " + (LastJoinSlot + 1) + " ground vehicles, and each is taken.")
            : "It is not a convoy.";

    /// <summary>A vehicle joins a convoy.</summary>
    public static MsnEdit Join(
        MissionDocument document,
        short group,
        BaseRosterEntry62 vehicle,
        Func<int, bool> isGroundVehicle,
        out short guid)
    {
        // Room on the roster is checked before the convoy's own places; the first reason found is
        // the one given.
        var why = WhyNoAdd(document) ?? WhyNoJoin(document, group, isGroundVehicle);
        if (why is not null)
        {
            throw new InvalidOperationException(why);
        }

        return NewGroups.Join(document, BaseRow, group, vehicle, out guid);
    }
}
