/*
 * Draws the loadout part of a placed object's form. It decides whether each load starts from a
 * fixed HERC or type, or from a random table of options with chances. Draw resolves the object's
 * record and kind and reads the picked table, if there is one. It then shows that table read-only
 * with its reason, or draws the Fixed/Random switch, the sharing note, the option list and the
 * other-table combo. Clicks do not edit directly; they call the editor's Request methods. The
 * option being edited persists in _selected across frames, and the fit view below shows that
 * option's template, or none when there is no editable table.
 */
using System;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using Brirator.Engine.Platform;
using Brirator.Engine.Scene;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The part of an object's form that decides what the object begins a load with: its forthcoming HERC,
/// or the random table deciding it.
/// </summary>
internal sealed class LoadoutView(
    RandomTableEditor editor,
    RandomTables tables,
    PanelLinks links,
    RosterFitView fit,
    RandomTableView tableView)
{
    private readonly RandomTableEditor _editor = editor;
    private readonly RandomTables _tables = tables;
    private readonly PanelLinks _links = links;
    private readonly RosterFitView _fit = fit;
    private readonly RandomTableView _tableView = tableView;
    /// <summary>
    /// Made here rather than passed in; it backs the per-option chance fields this view draws.
    /// </summary>
    private readonly RandomTableChances _chances = new();

    /// <summary>The option, by its rule, this placed object's form is on.</summary>
    private (short Guid, short Range, int At)? _selected;

    /// <summary>The form part on screen, for one placed object.</summary>
    public void Draw(SceneObject placed)
    {
        // Objects without a record the editor knows get no loadout part at all.
        if (_editor.RecordOf(placed) is not var (record, kind))
        {
            return;
        }

        var tableId = RandomTableEditing.TableOf(_editor.Source, record, kind);
        var table = tableId is short guid ? _tables.Read(guid) : null;

        ImGui.Separator();
        // Each return below pops this ID before leaving, which keeps ImGui's ID stack balanced for
        // whatever draws next.
        ImGui.PushID("loadout");
        if (tableId is not null && (table is null || table.WhyFixed is not null))
        {
            // A picked table that cannot be read or edited here is shown as picked, with the reason.
            _tableView.DrawPickedTable(record, kind);
            EditorText.Reason(table?.WhyFixed);
            _fit.Draw(placed, null);
            ImGui.PopID();
            return;
        }

        // Labels and tooltips say loadout only when the record is 12, and type otherwise.
        var herc = record == 12;
        var noun = RandomTableView.Noun(placed);
        var why = _editor.WhyNoTables(record, kind);

        ImGui.AlignTextToFramePadding();
        ImGui.Text(herc ? "Loadout:" : "Type:");
        ImGui.SameLine();
        // A reason from WhyNoTables disables both radio buttons until EndDisabled; the reason
        // itself is printed after them.
        ImGui.BeginDisabled(why is not null);
        // Selected also stores the choice, so it runs before DrawOptions highlights and acts on
        // index at.
        var at = table is not null ? Selected(table) : 0;
        // Fixed acts only when a table exists, and keeps the option being edited by passing its
        // Range; Random likewise acts only when there is no table.
        if (ImGui.RadioButton("Fixed", table is null) && table is not null)
        {
            _editor.RequestFixed(record, kind, table.Options[at].Range);
        }

        EditorText.Tooltip(table is not null
            ? $"Keeps option {at + 1} as this {noun}'s own {(herc ? "loadout" : "type")}, and stops picking at random."
            : $"Every load gives this {noun} the {(herc ? "loadout" : "type")} below.");
        ImGui.SameLine();
        if (ImGui.RadioButton("Random", table is not null) && table is null)
        {
            _editor.RequestCreate(record, kind);
        }

        EditorText.Tooltip(table is null
            ? $"Each load picks one of several {(herc ? "loadouts" : "types")} at random, by the chance you give each. " +
              $"It starts with one option, the {(herc ? "loadout" : "type")} below."
            : null);
        ImGui.EndDisabled();
        EditorText.Reason(why);
        if (table is null)
        {
            EditorText.Reason(_editor.Failure);
            _fit.Draw(placed, null);
            ImGui.PopID();
            return;
        }

        // Sharing, options and the other tables the editor can pick, then the option being edited and its model.
        DrawShared(table, record, kind, herc);
        DrawOptions(table, record, kind, at);
        DrawOtherTables(table, record, kind, noun);
        EditorText.Reason(_editor.Failure);
        ImGui.Spacing();
        EditorText.Wrapped($"Editing option {at + 1}: {_tables.Option(table, at)}");
        // The fit view edits the selected option's template here, not the object's own fit.
        _fit.Draw(placed, table.Options[at].Template);
        ImGui.PopID();
    }

    /// <summary>
    /// The option whose model the panel is showing. Follows which option was commanded last, whichever
    /// list set it, so adding one selects the copy that was added.
    /// </summary>
    private int Selected(RandomTable table)
    {
        var at = 0;
        // A selection stored for another table is ignored, so switching tables starts at option 1.
        if (_selected is var (guid, range, _) && guid == table.Guid)
        {
            var found = table.Options.ToList().FindIndex(option => option.Range == range);
            // Example: after removing option 3 of 3 (stored At 2), its range is not found, so At -
            // 1 = 1, clamped to 0..1, selects option 2.
            at = found >= 0 ? found : Math.Clamp(_selected.Value.At - 1, 0, table.Options.Count - 1);
        }

        // Writing the index back keeps At current for the next fallback.
        Select(table, at);
        return at;
    }

    private void Select(RandomTable table, int at) =>
        _selected = (table.Guid, table.Options[at].Range, at);

    /// <summary>Shared sentence, the other users as links, and how many other tables' templates pick it.</summary>
    private void DrawShared(RandomTable table, int record, short kind, bool herc)
    {
        // The placed object's own use of the table is dropped, so others counts only other users.
        var others = _tables.Users(table)
            .Where(user => user.Target is not ObjectSelection own || own.Row != record || own.Guid != kind)
            .ToList();
        var same = _tables.Others(table);
        // Nothing is drawn when no other object uses the table and no other table's template picks
        // it.
        if (others.Count == 0 && same == 0)
        {
            return;
        }

        var subject = herc ? "random loadout" : "random type";
        var noun = _tables.Noun(table);
        // Example: one other user gives "shared with 1 other {noun}: … for both of them", and
        // three give "3 other {noun}s … all of them".
        var who = others.Count == 0
            ? "Templates of other random tables pick this " + subject + " too: editing an option changes it for them as well."
            : $"This {subject} is shared with {others.Count} other {noun}" +
              $"{(others.Count == 1 ? "" : "s")}: editing an option changes it for " +
              $"{(others.Count == 1 ? "both" : "all")} of them.";
        EditorText.Wrapped(who);
        ImGui.PushID("shared");
        for (var i = 0; i < others.Count; i++)
        {
            // Per-index IDs keep links with equal labels apart.
            ImGui.PushID(i);
            if (others[i].Target is EditorSelection select)
            {
                _links.Link(others[i].Label, select);
            }
            else
            {
                ImGui.TextUnformatted(others[i].Label);
            }

            ImGui.PopID();
        }

        ImGui.PopID();
        // The template count is added only after a user list; when there are no other users, the
        // sentence above already covers the templates.
        if (others.Count > 0 && same > 0)
        {
            ImGui.TextWrapped(same == 1
                ? "1 template of another random table"
                : $"{same} templates of other random tables");
        }
    }

    /// <summary>Every option: its chance and the option itself, then adding and removing.</summary>
    private void DrawOptions(RandomTable table, int record, short kind, int at)
    {
        var chances = RandomTableEditing.Percents(table);
        var shown = _tableView.ShownAt(record, kind, table);
        ImGui.PushID("options");
        for (var i = 0; i < table.Options.Count; i++)
        {
            ImGui.PushID(i);
            ImGui.AlignTextToFramePadding();
            ImGui.Text($"{i + 1}.");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(ScaledImGui.Scaled(56));
            // The field ID carries the table Guid and the index, so field state does not leak
            // between tables; a decimal comes back only when the value was changed.
            var percent = _chances.Field($"chance{table.Guid}.{i}", chances[i]);
            if (percent is decimal chance)
            {
                // The whole array is sent with just this entry replaced, so the other chances are
                // passed as they stand.
                var values = chances.ToArray();
                values[i] = chance;
                _editor.RequestChances(table.Guid, values, false);
            }

            ImGui.SameLine();
            ImGui.TextUnformatted("%");
            ImGui.SameLine();
            var optionTip = _tables.Option(table, i);
            // The row that the scene currently shows is marked; clicking a row makes it the option
            // that is edited and fitted.
            if (EditorText.WrappedSelectable(optionTip + (i == shown ? " (in the scene)" : ""), $"option{i}", i == at))
            {
                Select(table, i);
            }

            ImGui.PopID();
        }

        ImGui.PopID();
        RandomTableChances.DrawRounding(table, true);
        RandomTableChances.DrawNoOption(table, chances, _tables.Noun(table));
        if (ImGui.Button("Add option"))
        {
            // Duplicate the one being edited, so the copy starts as a picture of it.
            _editor.RequestAdd(table.Guid, table.Options[at].Range, false,
                range =>
                {
                    // The callback receives the new option's Range. At is set to the option count,
                    // so if Selected cannot find that range, At - 1 falls back to the last option.
                    _selected = (table.Guid, range, table.Options.Count);
                });
        }

        EditorText.Tooltip($"Adds a copy of option {at + 1}. The chances are shared out again with it, the share no option takes " +
                           "kept as it is.");
        ImGui.SameLine();
        // Removal is checked for the option being edited; a reason disables the button and becomes
        // its tooltip.
        var removeWhy = RandomTableEditing.WhyNoRemove(_editor.Source, table.Guid, table.Options[at].Range);
        ImGui.BeginDisabled(removeWhy is not null);
        if (ImGui.Button($"Remove option {at + 1}"))
        {
            _editor.RequestRemove(table.Guid, table.Options[at].Range, false);
        }

        ImGui.EndDisabled();
        removeWhy ??= "Its chance is shared over the other options, in proportion to theirs.";
        EditorText.Tooltip(removeWhy);
    }

    /// <summary>Another table of the same kind instead of this one, when there is one not already its own.</summary>
    private void DrawOtherTables(RandomTable table, int record, short kind, string noun)
    {
        var source = _editor.Source;
        // Candidates are every other table the editor allows for this record and kind; with none,
        // the combo is not drawn.
        var others = _tables.All
            .Where(other => other != table.Guid &&
                            RandomTableEditing.WhyNoTable(source, record, kind, other) is null)
            .ToList();
        if (others.Count == 0)
        {
            return;
        }

        ImGui.SetNextItemWidth(-1);
        if (EditorText.BeginCombo("##use", "Use a different table"))
        {
            foreach (var other in others)
            {
                // A table that cannot be read is skipped instead of listed.
                if (_tables.Read(other) is not { } choice)
                {
                    continue;
                }

                // The ## suffix keeps entries with the same title distinct.
                if (ImGui.Selectable($"{_tables.Title(choice)}##{other}"))
                {
                    _editor.RequestTable(record, kind, other);
                }
            }

            ImGui.EndCombo();
        }

        EditorText.Tooltip($"Use an existing random table; note that changes to a shared table apply to every object that uses that table.");
    }
}
