namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
///   How many more records a mission's Rosters can take: 100 Mechs (row 12, which Squad Roster
///   positions share), 50 flyers and 140 structures.
/// </summary>
public static class RosterLimits {
  /// <summary>The HERC row, which a Squad Roster's positions write into as well.</summary>
  private const int MechRow = 12;

  /// <summary>
  /// Rows 13 and 14 count only their own records.
  /// </summary>
  private const int FlyerRow = 13;
  private const int BaseRow = 14;

  /// <summary>
  ///   The records a Roster in the mission already holds: the Mechs' count with every Squad
  ///   Roster's positions in it, since they all live in row 12.
  /// </summary>
  /// <param name="layout">The mission's decoded records.</param>
  /// <param name="row">The Roster row, 12 to 14.</param>
  public static int Slots(MissionLayout layout, int row) {
    // Squad Roster positions live in row 12, so 90 Mechs and 8 positions count as 98.
    return row switch {
      MechRow => layout.Entries(MechRow).Count + SquadRoster.Positions(layout),
      FlyerRow or BaseRow => layout.Entries(row).Count,
      _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters."),
    };
  }

  /// <summary>The most records a Roster row holds: 100 Mechs, 50 flyers, 140 structures.</summary>
  /// <param name="row">The Roster row, 12 to 14.</param>
  public static int Cap(int row) {
    return row switch {
      MechRow => 100,
      FlyerRow => 50,
      BaseRow => 140,
      _ => throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 12 to 14 are the rosters."),
    };
  }

  /// <summary>
  ///   Why the Roster can take no <paramref name="taking" /> more records, or <c>null</c>; a
  ///   Brirator-only layout has no limit.
  /// </summary>
  /// <param name="layout">The mission's decoded records.</param>
  /// <param name="row">The Roster row, 12 to 14.</param>
  /// <param name="taking">The records the edit would add.</param>
  public static string? WhyNoRoom(MissionLayout layout, int row, int taking) {
    // The cap is inclusive. With 98 held, taking 2 reaches 100 and passes, while taking 3 is
    // refused.
    return !layout.BriratorOnly && Slots(layout, row) + taking > Cap(row)
      ? $"At maximum {Noun(row)} limit ({Cap(row)})."
      : null;
  }

  /// <summary>The record a Roster row holds, for the limit's message.</summary>
  /// <param name="row">The Roster row, 12 to 14.</param>
  public static string Noun(int row) {
    // Any row but 12 or 13 reads as a structure, and nothing here throws.
    return row switch {
      MechRow => "HERC",
      FlyerRow => "flyer",
      _ => "structure",
    };
  }

}
