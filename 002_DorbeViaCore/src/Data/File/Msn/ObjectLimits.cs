namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// The number of roster objects a mission holds, and the ceiling the game allows.
/// </summary>
public static class ObjectLimits
{
    private const int MechRow = 12;
    private const int BaseRow = 14;

    // The HERC, flyer and structure records assigned to a group other than the squad,
    // plus the squad's positions.
    public static int Count(MissionLayout layout)
    {
        // Records in the squad or in no group are not counted one by one. The squad counts by its
        // positions instead.
        short squad = SquadRoster.Squad(layout);
        // Rows 12, 13 and 14 are the HERC, flyer and structure rows. Example: 5 HERCs in enemy
        // groups, 2 in no group and a squad of 4 positions gives 9.
        int assigned = Enumerable.Range(MechRow, 3)
            .Sum(row => layout.Entries(row).Count(
                entry => entry.Presence.Group != MissionLayout.Unset
                    && entry.Presence.Group != squad));
        return assigned + SquadRoster.Positions(layout);
    }

    public static int Cap => 112;
}
