/*
 * Draws a HERC's radar choice on its property view. Each frame it reads the current value and any
 * reason the setting is locked from the editor. A choice only queues a change through Request, and
 * the editor applies it later in RunRequest. Below the choice it explains the chosen setting, then
 * shows any lock reason, the read-only version overrides and the failure from the last applied
 * change.
 */
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>Its radar, on the HERC's own properties, with a note on what the chosen setting means.</summary>
internal sealed class RadarSettingField(RadarSettingEditor editor)
{
  /// <summary>The HERC layout row.</summary>
  private const int HercRow = 12;

  public void Draw(ObjectKey key)
  {
    var source = editor.Source;
    // Only a HERC that still exists in the layout gets the field. Any other object draws nothing.
    if (key.Row != HercRow || source.Layout.Entry(key.Row, key.Guid) is null) return;
    var on = RadarSettings.Current(source, key.Guid);
    var why = editor.WhyFixed(key.Guid);

    ImGui.PushID("radar");
    ImGui.AlignTextToFramePadding();
    ImGui.Text("Radar:");
    ImGui.SameLine();
    // The combo is disabled while WhyFixed gives a reason. The EndDisabled call further down must
    // stay paired with this.
    ImGui.BeginDisabled(why is not null);
    ImGui.SetNextItemWidth(-1);
    if (EditorText.BeginCombo("##radar", Label(on)))
    {
      // Picking the value already shown queues nothing.
      foreach (var choice in new[] { true, false })
        if (ImGui.Selectable(Label(choice), choice == on) && choice != on) editor.Request(key.Guid, choice);
      ImGui.EndCombo();
    }

    ImGui.EndDisabled();
    EditorText.Note(on
      ? "Its radar is on outside a fight too, so an enemy within " + MissionText.Metres(200000) +
        " with a clear line of sight sees it on radar."
      : "Its radar stays off until it fights. Until then it shows on enemy radar only within " +
        MissionText.Metres(140000) + " of an enemy whose own radar is on.");
    EditorText.Reason(why);
    DrawOverrides(source, key.Guid);
    EditorText.Reason(editor.Failure);
    ImGui.PopID();
  }

  private static string Label(bool on) => on ? "On" : "Off outside a fight";

  /// <summary>The versions that override the setting, read-only.</summary>
  private static void DrawOverrides(MissionDocument source, short guid)
  {
    var overrides = RadarSettings.Overrides(source, guid);
    if (overrides.Count == 0) return;
    foreach (var value in overrides)
    {
      // A condition of -1 means the override applies in every load. Otherwise its rule is read
      // from the condition, and any nonzero value reads as "On".
      var rule = value.Condition == -1
        ? PresenceRule.Always
        : PresenceRules.ReadCondition(source, value.Condition).Rule;
      EditorText.Wrapped($"Its radar is \"{Label(value.Value != 0)}\" {PresenceSentences.Occasion(rule)}.");
    }

    EditorText.Note("A change here does not change it in those versions.");
  }
}
