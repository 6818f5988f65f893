using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;
using System.Numerics;

namespace Brirator.Engine.Editor;

/// <summary>
/// The one picker for a campaign variable. It is a combo rather than a free type-in because the
/// names are the whole point: "variable 221" is an unreadable number, and a named one is not.
///
/// <para>
/// The list is not one flat run of every number. Campaign variables run 0 to 999, and the list is
/// grouped into those the game sets, those it reads after the mission, and those this mission uses.
/// Any other variable is reached by typing its number.
/// </para>
/// </summary>
internal sealed class CampaignVariablePicker
{
    /// <summary>
    /// Upper bound on the open list's height in unscaled pixels; it is scaled with the UI so the
    /// cap holds at any display scale.
    /// </summary>
    private const float ListHeight = 420f;

    /// <summary>
    /// Kept across frames so the search survives while the combo is open; it is cleared only when
    /// the combo opens again.
    /// </summary>
    private string _filter = "";

    /// <summary>
    /// Draws the combo and returns the chosen value, or null when nothing was chosen.
    /// </summary>
    /// <param name="forWrite">A counter page writes the value rather than reading it, so the list
    /// leads with what the game reads after the mission and ends with what it sets.</param>
    /// <param name="width">the width of the combo, or -1 to fill the window</param>
    public short? Draw(string id, short? current, MissionDocument source, bool forWrite = false, float width = -1)
    {
        // These two calls configure the combo box and its popup; they must come before BeginCombo.
        // The popup is at least as wide as the space left in the window.
        ImGui.SetNextItemWidth(width);
        ImGui.SetNextWindowSizeConstraints(new Vector2(ImGui.GetContentRegionAvail().X, 0),
            new Vector2(float.MaxValue, Platform.ScaledImGui.Scaled(ListHeight)));
        string shown = current is { } value
            ? (forWrite ? CampaignVariableLabels.WriteName(value) : CampaignVariableLabels.Name(value))
            : "Choose a campaign variable";
        // A closed combo means no choice this frame, so null here does not clear the current
        // value.
        if (!EditorText.BeginCombo(id, shown))
        {
            return null;
        }

        // True only on the frame the popup opens, so an old search is dropped and the keys go
        // straight to the filter box.
        if (ImGui.IsWindowAppearing())
        {
            _filter = "";
            ImGui.SetKeyboardFocusHere();
        }

        ImGui.SetNextItemWidth(-1);
        ImGui.InputTextWithHint("##filter", "Type a name or a number", ref _filter, 64);
        // Only 0 to 999 counts as a typed number; "1000" or "-1" leave this null, so no entry
        // appears under "Any campaign variable".
        short? typed = short.TryParse(_filter.Trim(), out short number) && number is >= 0
            and < 1000
                ? number
                : null;

        var uses = CampaignVariableUses.Of(source.Mission);
        short? picked;
        // Each group is drawn in full even after a pick so the list stays stable. A later group's
        // pick overrides an earlier one, but only one item can be clicked in a frame.
        if (forWrite)
        {
            picked = DrawReadAfter(uses, current);
            picked = DrawUsed(uses, current) ?? picked;
            picked = DrawSet(current, forWrite: true) ?? picked;
        }
        else
        {
            picked = DrawSet(current, forWrite: false);
            picked = DrawReadAfter(uses, current) ?? picked;
            picked = DrawUsed(uses, current) ?? picked;
        }

        ImGui.SeparatorText("Any campaign variable");
        if (typed is { } any)
        {
            // A typed number is the one thing a search can be asking for that no group can show.
            var label = $"Campaign variable {any}";
            // -1 is outside 0 to 999, so with nothing chosen no row is highlighted.
            if (ImGui.Selectable(label, any == (current ?? -1)))
            {
                picked = any;
            }
        }
        else
        {
            EditorText.Note("Type its number, 0 to 999, in the box above: for one another mission " + (forWrite ? "tests." : "sets."));
        }
        // Reached only when BeginCombo returned true, which ImGui requires for the pairing.
        ImGui.EndCombo();
        return picked;
    }

    private short? DrawSet(short? current, bool forWrite)
    {
        ImGui.SeparatorText("Set by the game");
        short? picked = null;
        bool any = false;
        foreach (short flag in CampaignVariableLabels.Set)
        {
            // A write page prefers the write wording and falls back to the plain label when there
            // is none.
            string label = (forWrite ? CampaignVariableLabels.WriteLabel(flag) : null)
                ?? CampaignVariableLabels.Label(flag);
            if (!Matches(label))
            {
                continue;
            }
            any = true;
            if (ImGui.Selectable(label, flag == (current ?? -1)))
            {
                picked = flag;
            }
        }
        None(any);
        return picked;
    }

    private short? DrawReadAfter(IReadOnlyList<CampaignVariableUse> uses, short? current)
    {
        ImGui.SeparatorText("Read by the game after the mission");
        short? picked = null;
        bool any = false;
        foreach (short flag in CampaignVariableLabels.ReadAfter)
        {
            var label = $"Campaign variable {flag}: {CampaignVariableLabels.Effect(flag)}";
            // Only the first use record for the variable is described.
            var use = uses.FirstOrDefault(use => use.Variable == flag);
            if (use != null)
            {
                label += ". In this mission: " + Describe(use);
            }
            if (!Matches(label))
            {
                continue;
            }
            any = true;
            if (ImGui.Selectable(label, flag == (current ?? -1)))
            {
                picked = flag;
            }
        }
        None(any);
        return picked;
    }

    private short? DrawUsed(IReadOnlyList<CampaignVariableUse> uses, short? current)
    {
        ImGui.SeparatorText("Used in this mission");
        short? picked = null;
        bool any = false;
        // Any variable with a Label or an Effect is left out, so this group lists only variables
        // with neither.
        foreach (var use in uses.Where(use =>
            CampaignVariableLabels.Label(use.Variable) is null
            && CampaignVariableLabels.Effect(use.Variable) is null))
        {
            var label = $"Campaign variable {use.Variable}: {Describe(use)}";
            if (!Matches(label))
            {
                continue;
            }
            any = true;
            if (ImGui.Selectable(label, use.Variable == (current ?? -1)))
            {
                picked = use.Variable;
            }
        }
        None(any);
        return picked;
    }

    // Search is one word, matched against the whole line it would show: a name, or a number when the
    // word is one. The number runs to three digits, so "27" has to mean 27 and not also every 270.
    private bool Matches(string label)
    {
        // A word too large for a short fails to parse and is searched as text. "05" parses, but it
        // looks for "Campaign variable 05:", so it matches nothing.
        string word = _filter.Trim();
        return word.Length == 0
            ? true
            : !short.TryParse(word, out _)
                ? label.Contains(word, StringComparison.OrdinalIgnoreCase)
                : label.StartsWith($"Campaign variable {word}:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Also shown when the search hides every row, so an empty group never looks like missing
    /// content.
    /// </summary>
    private static void None(bool any)
    {
        if (!any)
        {
            EditorText.Note("None.");
        }
    }

    /// <summary>
    /// What this mission does with a variable, counted by the kind of use.
    /// </summary>
    public static string Describe(CampaignVariableUse use) =>
        string.Join(", ", use.Counts.OrderBy(count => count.Key).Select(count =>
            count.Value == 1 ? $"1 {Words(count.Key).Singular}" : $"{count.Value} {Words(count.Key).Plural}"));

    /// <summary>
    /// The fallback arm gives any other kind of use the generic wording.
    /// </summary>
    private static (string Singular, string Plural) Words(VariableUse use) => use switch
    {
        VariableUse.Enable => ("record tests it", "records test it"),
        VariableUse.Add => ("trigger adds to it", "triggers add to it"),
        VariableUse.Clear => ("trigger clears it", "triggers clear it"),
        VariableUse.TriggerTest => ("trigger references it", "triggers reference it"),
        VariableUse.ObjectiveSet => ("objective sets it", "objectives set it"),
        VariableUse.ObjectiveClear => ("objective clears it", "objectives clear it"),
        VariableUse.ObjectiveAdd => ("objective adds to it", "objectives add to it"),
        VariableUse.ObjectiveDeduct => ("objective subtracts from it", "objectives subtract from it"),
        VariableUse.ObjectiveTest => ("objective references it", "objectives reference it"),
        VariableUse.Sheet => ("record sets it when destroyed or immobilized", "records set it when destroyed or immobilized"),
        VariableUse.MissionStart => ("mission setting clears it as the mission loads", "mission settings clear it as the mission loads"),
        _ => ("record references it", "records reference it"),
    };
}
