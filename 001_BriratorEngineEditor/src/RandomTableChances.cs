using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>The percentage fields and the notes beside them of a random table's chances. A typed value is kept
/// as a draft until the field is left, so it does not snap while typing.</summary>
internal sealed class RandomTableChances
{
  public const float FieldWidth = 56;

  /// <summary>
  /// One draft at a time, keyed by field id.
  /// </summary>
  private string? _draftFor;
  private float _draft;

  /// <summary>The new percentage on the pass the field is left after a change; otherwise
  /// <see langword="null"/>.</summary>
  public decimal? Field(string id, decimal current)
  {
    // A draft left behind by another field is dropped once no item is active, so this field shows
    // the stored value again.
    if (_draftFor is not null && _draftFor != id && !ImGui.IsAnyItemActive()) _draftFor = null;
    var shown = _draftFor == id ? _draft : (float)current;
    // Step 0 hides the +/- buttons. A change only updates the draft here.
    if (ImGui.InputFloat("##" + id, ref shown, 0, 0, "%.1f"))
    {
      _draftFor = id;
      _draft = shown;
    }

    decimal? field = null;
    if (ImGui.IsItemDeactivatedAfterEdit() && _draftFor == id)
    {
      _draftFor = null;
      // Clamped to 0..100 and rounded to one place: 104.26 gives 100, -5 gives 0, 12.34 gives
      // 12.3. NaN or infinity keeps the current value.
      var percent = float.IsFinite(_draft)
        ? decimal.Round((decimal)Math.Clamp(_draft, 0, 100), 1)
        : current;
      // A value that rounds back to the current one returns null, so nothing is written.
      if (percent != current) field = percent;
    }

    return field;
  }

  /// <summary>Notes the chances the shown ones were rounded from, unless they are exact (<see
  /// cref="RandomTableEditing.Exact"/>).</summary>
  public static void DrawRounding(RandomTable table, bool editable)
  {
    if (RandomTableEditing.Exact(table)) return;
    // Shows the exact chances to three decimals.
    var basis = string.Join(", ", table.Options.Select(option => $$"""{{table.Percent(option.Draws):0.###}}%"""));
    EditorText.Note(editable
      ? "Rounded from " + basis + ": a change writes every chance as shown."
      : "Rounded from " + basis + ".");
  }

  /// <summary>The chance that no option is picked, and for rows 12 to 14 what a load that lands on it
  /// does.</summary>
  public static void DrawNoOption(RandomTable table, IReadOnlyList<decimal> percents, string noun)
  {
    // Only shown when the table leaves some draws to no option.
    if (table.Leftover <= 0) return;
    EditorText.Wrapped(
      $"No option: {Math.Max(100m - percents.Sum(), 0m):0.#}%");
    // Rows 12 to 14 are HERCs, flyers and structures.
    if (table.Row is 12 or 13 or 14)
      EditorText.Note("A load that lands here picks no option: the " + noun +
        " keeps its own details, but its position, heading and triggers can come out wrong in play.");
  }
}
