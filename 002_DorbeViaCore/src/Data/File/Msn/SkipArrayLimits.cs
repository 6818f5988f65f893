using DorbeVia.Core.Data.File.Msn.Script;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>The sizes and caps of the skipped blocks in rows 6 to 9.</summary>
public static class SkipArrayLimits {
  private const int PointRow = 6;
  private const int RouteRow = 8;
  private const int AreaRow = 9;

  /// <summary>The records in a row the block counts whole.</summary>
  /// <param name="layout">The mission.</param>
  /// <param name="row">The row: 6, 7 or 9.</param>
  public static int Count(MissionLayout layout, int row) {
    // Row 8 is excluded, so only rows 6, 7 and 9 are counted whole.
    return row is < PointRow or > AreaRow || row == RouteRow
      ? throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 6, 7 and 9 are counted whole.")
      : layout.Entries(row).Count;
  }

  /// <summary>The block's cap in a row.</summary>
  /// <param name="row">The row: 6 to 9.</param>
  public static int Cap(int row) {
    // Rows 6 to 9 map to script blocks 1 to 4 by subtracting 5, and each of these blocks is taken
    // to have a cap.
    return row is < PointRow or > AreaRow
      ? throw new ArgumentOutOfRangeException(nameof(row), row, "Rows 6 to 9 are the skipped blocks.")
      : ScriptDatLint.SkipArrayCap((ScriptBlock)(row - 5))!.Value;
  }
}
