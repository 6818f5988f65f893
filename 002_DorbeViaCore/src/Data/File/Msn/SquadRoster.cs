using System;
using System.Linq;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The squadmates of the player's squad.
///
/// The squad is the first record of group roster 16, and its members name HERCs on mech roster 12. Position 0 is
/// the player's HERC and three more positions hold squadmates. The list is kept packed, so positions are counted
/// off the front.
///
/// Deleting a squadmate goes through <see cref="RosterDeletion"/>.
/// </summary>
public static class SquadRoster
{
    /// <summary>The squadmates a mission allows: the player's squad places for four HERCs, and one is the player's.</summary>
    public const int MaxSquadmates = 3;

    /// <summary>The mech roster.</summary>
    private const int MechRow = 12;

    /// <summary>The group roster.</summary>
    private const int GroupRow = 16;

    /// <remarks>The member kind of a group of HERCs.</remarks>
    private const short MechRoster = 0;

    /// <summary>The player's squad, -1 where the mission has none.</summary>
    public static short Squad(MissionLayout layout)
    {
        // Only the first group record is the player's squad; an empty or absent group roster gives
        // -1.
        var entries = layout.Entries(GroupRow);
        return entries is { Count: > 0 } ? entries[0].Guid : (short)-1;
    }

    /// <inheritdoc cref="Squad(MissionLayout)"/>
    public static short Squad(MissionDocument document) => Squad(document.Layout);

    /// <summary>The roster reference at a squad position, -1 where it is empty.</summary>
    /// <remarks>Position 0 is the player's HERC; 1 to 3 are squadmates.</remarks>
    public static short Member(MissionLayout layout, int slot)
    {
        var group = Group(layout);
        if (group is null || slot < 0 || slot >= group.MemberRefs.Length)
        {
            return -1;
        }

        var member = group.MemberRefs[slot];
        // A reference to a HERC no longer on roster 12 reads as empty, so a dangling member ends
        // the packed list just as -1 does.
        return member != -1 && layout.Entry(MechRow, member) is not null ? member : (short)-1;
    }

    /// <summary>The filled squad positions, the player's HERC included: the first place left empty ends them.</summary>
    /// <remarks>The editor's Add places the next squadmate at this position.</remarks>
    public static int Positions(MissionLayout layout)
    {
        var capacity = Group(layout)?.MemberRefs.Length ?? 0;
        // Starts at 1 because position 0 is the player's: the result is never below 1, even where
        // there is no group.
        var filled = 1;
        while (filled < capacity && Member(layout, filled) != -1)
        {
            filled++;
        }

        return filled;
    }

    /// <summary>Why no squadmate can be added, null where the editor's Add would offer one.</summary>
    public static string? WhyNoAdd(MissionDocument document)
    {
        var layout = document.Layout;
        if (Squad(layout) == -1)
        {
            return "The mission has no player's squad.";
        }

        var group = Group(layout);
        if (group is null)
        {
            return "The player's squad is not a group of HERCs.";
        }

        var filled = Positions(layout);
        // Filled counts the player too, so 4 filled places mean 3 squadmates and no room.
        if (filled - 1 >= MaxSquadmates)
        {
            return "The squad already has " + MaxSquadmates + " squadmates, one in each squad position beside the player's.";
        }

        // Looks past the gap the new squadmate fills. Members there would join the packed list
        // once it closes. Example: places 1 and 3 to 4 hold HERCs and place 2 is empty, so filled
        // is 2 and empty reaches 5, which gives 4 squadmates and a refusal.
        var empty = filled + 1;
        while (empty < group.MemberRefs.Length && Member(layout, empty) != -1)
        {
            empty++;
        }

        return empty - 1 > MaxSquadmates
            ? "A HERC after a gap in the squad's list would join the squad with a new squadmate, past its "
                + MaxSquadmates + " squadmates."
            : null;
    }

    /// <summary>A squadmate joins the player's squad at the next free place.</summary>
    public static MsnEdit Add(MissionDocument document, MechRosterEntry144 record, out short guid)
    {
        var why = WhyNoAdd(document);
        if (why is not null)
        {
            throw new InvalidOperationException(why);
        }

        var squad = Squad(document);
        // The place is taken before the change, from the list as it stands.
        var slot = Positions(document.Layout);
        var added = (short)-1;
        // The append and the squad place are one change, so a single undo takes both back; the new
        // guid comes out of the lambda.
        var edit = document.Change(() =>
        {
            document.Append(MechRow, record, out added);
            document.SetField(MsnField.GroupMember(slot), squad, added);
        });
        guid = added;
        return edit;
    }

    /// <summary>Whether a squadmate can be deleted, and what deleting it takes with it.</summary>
    /// <remarks>Null where the slot holds no squadmate, names one twice, or where deleting it would empty the squad.</remarks>
    public static (short Guid, RosterDeleteCheck Check)? Check(MissionDocument document, int member)
    {
        var layout = document.Layout;
        var positions = Positions(layout);
        // Position 0, the player's HERC, and places past the packed list are refused.
        if (member < 1 || member >= positions)
        {
            return null;
        }

        var guid = Member(layout, member);
        // A HERC named at two places would be deleted while the other place still names it, so
        // that case is refused.
        var doubled = Enumerable.Range(0, positions).Any(other => other != member && Member(layout, other) == guid);
        if (guid == -1 || doubled)
        {
            return null;
        }

        var check = RosterDeletion.Check(document, MechRow, guid);

        // A deletion that would empty the player's squad is refused.
        var squad = Squad(layout);
        return check.EmptiedGroups.Any(emptied => emptied.Item1 == squad) ? null : (guid, check);
    }

    /// <summary>Removes a squadmate: the squad's later places close up, and the HERC is deleted.</summary>
    public static MsnEdit Remove(MissionDocument document, int member)
    {
        var (guid, check) = Check(document, member) ?? throw new InvalidOperationException(
            "Squadmate " + member + " is not one of its own.");

        if (check.Needed)
        {
            throw new InvalidOperationException("Squadmate " + member + " is referenced or needed by the mission.");
        }

        var layout = document.Layout;
        var squad = Squad(layout);
        var positions = Positions(layout);
        // Later members are read before the change, because the loop below overwrites the places
        // it reads from.
        var later = Enumerable.Range(member + 1, positions - member - 1).Select(slot => Member(layout, slot)).ToList();

        return document.Change(() =>
        {
            // Each later member moves forward one place. Example: with 4 positions, removing 1
            // moves old 2 to 1 and old 3 to 2.
            for (var slot = member; slot < positions - 1; slot++)
            {
                document.SetField(MsnField.GroupMember(slot), squad, later[slot - member]);
            }

            // The old last place is cleared so the list stays packed.
            document.SetField(MsnField.GroupMember(positions - 1), squad, -1);
            // The HERC is deleted after the squad has stopped naming it.
            RosterDeletion.Take(document, MechRow, guid, check);
        });
    }

    /// <summary>A new squadmate's record: full health, radar active, on no point and no heading.</summary>
    public static MechRosterEntry144 Machine(short chassis, short[] weapons, short[] guidance) => new()
    {
        GUID = -1,
        ConditionRef = -1,
        RandomTableKey = -1,
        CompoundConditionPartner = -1,
        AiRadarActive = 1,
        AiCruiseSpeed = 0,
        DeadZone = new short[18],
        TypeIndex = chassis,
        WeaponRefs = weapons,
        PositionRef = -1,
        HeadingRef = -1,
        PairCount = 0,
        OutOfActionReport = Enumerable.Repeat((short)-1, 20).ToArray(),
        WeaponSecondary = guidance,
        Constant2 = 2,
        EngagementActionRef = -1,
        DefeatActionRef = -1,
        StartingCondition = 100,
    };

    /// <summary>The player's squad as a group of HERCs, null where it is not one.</summary>
    private static MissionGroup164? Group(MissionLayout layout)
    {
        var entries = layout.Entries(GroupRow);
        // Only member kind 0 counts; a squad of any other kind gives null, and Add and Member
        // treat that as no squad.
        return entries is { Count: > 0 } entry && entry[0].Fields is MissionGroup164 { MemberKind: MechRoster } group ? group : null;
    }
}
