/*
 * Draws a random table, read through RandomTables, in the ImGui panel: its options with editable
 * or read-only chances, the records that pick from it, a delete control and a collapsible advanced
 * section. It also draws the short lines shown on a record or route that picks from such a table.
 * Edits are only requested through the RandomTableEditor and are not applied here. Each draw
 * rereads the editor's Source document, so the view keeps no table state beyond its chance fields.
 * DrawTableOf resolves a guid to its table for DrawTable, and ShownAt maps a record's pick back to
 * an option index for DrawRouteTable and DrawShown.
 */
using System.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.Scene;
using Brirator.Engine.Sim;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn14;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Draws a random table's options, chances, users and advanced details, and the random table
/// a record picks from.
/// </summary>
internal sealed class RandomTableView
{
    /// <summary>
    /// Row passed with a route's guid to TableOf and ShownAt, so DrawRouteTable looks the table up
    /// under this fixed row rather than one given by a caller.
    /// </summary>
    private const int RouteRow = 8;

    private readonly RandomTableEditor _editor;
    private readonly RandomTables _tables;
    private readonly PanelLinks _links;
    /// <summary>
    /// Holds the chance input fields from frame to frame; each field is given an id built from the
    /// table guid and the option index.
    /// </summary>
    private readonly RandomTableChances _chances = new();

    public RandomTableView(RandomTableEditor editor, RandomTables tables, PanelLinks links)
    {
        _editor = editor;
        _tables = tables;
        _links = links;
    }

    /// <summary>
    /// Draws the random table <paramref name="guid"/> is, or the one it is an option of with
    /// that option highlighted. Returns false where there is no such table, or where the
    /// record is none of its options.
    /// </summary>
    public bool DrawTableOf(short guid)
    {
        MissionDocument document = _editor.Source;
        // A guid that is itself a table is used as it is; otherwise the table whose option range
        // it is gets looked up, which may be none.
        short? table = RandomTableEditing.IsTable(document, guid) ? guid : RandomTableEditing.TableOfRange(document, guid);
        // Both a missing table guid and a table that cannot be read end the draw with false, so
        // the caller can draw something else instead.
        if (table is not { } team || _tables.Read(team) is not { } current)
        {
            return false;
        }

        // A highlight is set only when the guid named an option rather than the table: on table 12
        // itself nothing is highlighted, while on record 15 of table 12 the option whose Range is
        // 15 is.
        short? highlight = team != guid ? guid : null;
        // A table found for the record whose read options hold no such Range is reported as false
        // rather than drawn without a highlight.
        if (highlight is not null && current.Options.All(option => option.Range != highlight))
        {
            return false;
        }

        DrawTable(current, highlight);
        return true;
    }

    private void DrawTable(RandomTable table, short? highlight)
    {
        // Users is read once and shared by the options and users sections, so the "(in the scene)"
        // marks and the Used by list come from the same list.
        IReadOnlyList<RandomTableUser> users = _tables.Users(table);
        // A non-null WhyFixed makes the table read-only: the options show plain percentages with
        // no Remove or Add button, and DrawDelete draws nothing.
        string? why = table.WhyFixed;
        // Scoping IDs by table guid keeps two tables drawn in one frame from sharing widget IDs;
        // the PopID at the end must stay paired with it.
        ImGui.PushID($"table{table.Guid}");
        EditorText.Wrapped(_tables.Title(table));
        if (_tables.NoEffect(table) is { } inert)
        {
            EditorText.Emphasis(inert);
        }

        EditorText.Reason(why);
        ImGui.Separator();
        DrawOptions(table, users, why, highlight);
        ImGui.Separator();
        DrawUsers(table, users);
        ImGui.Separator();
        DrawDelete(table, why);
        EditorText.Reason(_editor.Failure);
        DrawAdvanced(table);
        ImGui.PopID();
    }

    /// <summary>
    /// The table's options, each with its chance beside it.
    /// </summary>
    private void DrawOptions(RandomTable table, IReadOnlyList<RandomTableUser> users, string? why, short? highlight)
    {
        MissionDocument document = _editor.Source;
        // Percents holds one value per option, in the same order as table.Options, and both the
        // fields and the read-only text index it by option index.
        IReadOnlyList<decimal> percents = RandomTableEditing.Percents(table);

        // Users with no shown option are dropped by OfType<int>, and the set keeps each index
        // once, so two users showing option 2 mark it only once.
        HashSet<int> shown = users.Select(user => user.Shown).OfType<int>().ToHashSet();
        ImGui.Text("Options:");
        for (int index = 0; index < table.Options.Count; index++)
        {
            RandomTableOption option = table.Options[index];
            // Every row draws a chance field and a Remove button with the same labels, so the row
            // index keeps their IDs apart.
            ImGui.PushID(index);
            ImGui.AlignTextToFramePadding();
            ImGui.Text($"{index + 1}.");
            ImGui.SameLine();
            if (why is null)
            {
                ImGui.SetNextItemWidth(ScaledImGui.Scaled(56f));
                // Field gives a value only when the user changes it; the request then carries
                // every option's percentage with just this one replaced, so 50, 30, 20 with the
                // second set to 40 is sent as 50, 40, 20.
                if (_chances.Field($"chance{table.Guid}.{index}", percents[index]) is { } chance)
                {
                    decimal[] requested = percents.ToArray();
                    requested[index] = chance;
                    _editor.RequestChances(table.Guid, requested, selectTable: true);
                }

                ImGui.SameLine();
                ImGui.TextUnformatted("%");
                ImGui.SameLine();
            }
            else
            {
                // Read-only chances show at most one decimal, so 33.333 shows as 33.3 and 50 as
                // 50.
                ImGui.TextUnformatted($"{percents[index]:0.#}%");
                ImGui.SameLine();
            }

            bool highlighted = option.Range == highlight;
            if (highlighted)
            {
                ImGui.PushStyleColor(ImGuiCol.Text, HighlightColor);
            }

            // The option's text wraps short of the Remove button beside it.
            bool canRemove = why is null && table.Options.Count > 1;
            // The Remove button's width is reserved only when that button is drawn, so a table
            // with a single option wraps its text across the full width.
            float reserve = canRemove ? EditorText.ButtonRoom("Remove") : 0f;

            // The wrap position is an absolute X: the cursor's X plus the width left on the line,
            // less the reserve.
            ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + ImGui.GetContentRegionAvail().X - reserve);
            // The index checked is the option's position, matched against the users' Shown indices
            // gathered above.
            EditorText.Wrapped(_tables.Option(table, index) + (shown.Contains(index) ? " (in the scene)" : ""));
            ImGui.PopTextWrapPos();

            if (highlighted)
            {
                ImGui.PopStyleColor();
            }

            if (canRemove)
            {
                ImGui.SameLine();
                if (ImGui.SmallButton("Remove"))
                {
                    // The option to remove is named by its Range record, not by its position in
                    // the list.
                    _editor.RequestRemove(table.Guid, option.Range, selectTable: true);
                }
            }

            ImGui.PopID();
        }

        // Rounding and the share left to no option are drawn whether or not the table is fixed;
        // only rounding is told whether it may be edited.
        RandomTableChances.DrawRounding(table, editable: why is null);
        RandomTableChances.DrawNoOption(table, percents, _tables.Noun(table));
        if (shown.Count > 0)
        {
            EditorText.Note("Each load picks one option at random; the scene shows the first.");
        }

        if (why is null)
        {
            // The added option copies the first option the scene shows, or the first option.
            string? cantAdd = RandomTableEditing.WhyNoAdd(document, table.Guid);
            // WhyNoAdd is asked on every frame; a non-null reason disables the button and is drawn
            // below it.
            ImGui.BeginDisabled(cantAdd is not null);
            if (ImGui.Button("Add option"))
            {
                // Min picks the lowest shown index, so users showing options 3 and 2 copy option
                // 2; with none shown, the first option is copied, and it is passed on by its Range
                // record.
                RandomTableOption copied = table.Options[shown.Count > 0 ? shown.Min() : 0];
                _editor.RequestAdd(table.Guid, copied.Range, selectTable: true);
            }

            ImGui.EndDisabled();
            EditorText.Tooltip(cantAdd is null
                ? "Adds a copy of the option the scene shows. The chances are shared out again with it, the share no option takes kept as it is."
                : null);
            EditorText.Reason(cantAdd);
        }
    }

    private void DrawUsers(RandomTable table, IReadOnlyList<RandomTableUser> users)
    {
        ImGui.Text("Used by:");
        ImGui.PushID("users");
        for (int index = 0; index < users.Count; index++)
        {
            RandomTableUser user = users[index];
            ImGui.PushID(index);
            // Shown is zero-based, so slot 0 reads as option 1; OtherTable is consulted only when
            // no slot is shown.
            string result = user.Shown is { } slot
                ? $": shows option {slot + 1}"
                : user.OtherTable ? ": shows another random table's option" : ": keeps its own details";
            // Users with a Target become links and others plain labels cut to fit by NameText.Fit,
            // both leaving AfterRoom for the result drawn after them on the same line.
            if (user.Target is { } target)
            {
                _links.Link(user.Label, target, EditorText.AfterRoom(result));
            }
            else
            {
                ImGui.TextUnformatted(NameText.Fit(user.Label, ImGui.GetContentRegionAvail().X - EditorText.AfterRoom(result)));
            }

            EditorText.After(result);
            if (user.Unused is { } unused)
            {
                EditorText.Note(RandomTables.UnusedNote(unused));
            }

            ImGui.PopID();
        }

        ImGui.PopID();
        // Templates of other tables are counted apart from users, with singular wording for
        // exactly one.
        int others = _tables.Others(table);
        if (others > 0)
        {
            ImGui.TextWrapped(others == 1
                ? "1 template of another random table"
                : $"{others} templates of other random tables");
        }

        // The empty note appears only when there are neither users nor templates.
        if (users.Count == 0 && others == 0)
        {
            EditorText.Note("Nothing picks from it.");
        }
    }

    private void DrawDelete(RandomTable table, string? why)
    {
        // A fixed table gets no delete control and no second reason, since WhyFixed is already
        // shown near the top.
        if (why is not null)
        {
            return;
        }

        // The switch matches the exact reason strings of WhyNoDelete; any other non-null reason
        // takes the generic case, and only null reaches default, the one case that draws the
        // button.
        switch (RandomTableEditing.WhyNoDelete(_editor.Source, table.Guid))
        {
            case "Records pick from it.":
                ImGui.TextWrapped("Cannot be deleted while those under \"Used by\" pick from it.");
                break;
            case "Records other than its options reference it.":
                ImGui.TextWrapped("Cannot be deleted while these reference it:");
                ImGui.PushID("referencing");
                foreach ((string label, EditorSelection? target) in _tables.Referencing(table))
                {
                    ImGui.PushID(label);
                    if (target is not null)
                    {
                        _links.Link(label, target);
                    }
                    else
                    {
                        ImGui.TextUnformatted(label);
                    }

                    ImGui.PopID();
                }

                ImGui.PopID();
                break;
            case { } unfit:
                EditorText.Reason(unfit, "Cannot be deleted: ");
                break;
            default:
                if (ImGui.Button("Delete random table"))
                {
                    _editor.RequestDelete(table.Guid);
                }

                break;
        }
    }

    /// <summary>
    /// The table's condition and key, its roll, the condition it requires, each option's
    /// range, and the other conditions under its key.
    /// </summary>
    private void DrawAdvanced(RandomTable table)
    {
        // The section's body is drawn only while its header is open.
        if (!ImGui.CollapsingHeader("Advanced"))
        {
            return;
        }

        MissionDocument document = _editor.Source;
        ImGui.TextUnformatted($"Condition {table.Guid}, key {table.Key}");

        // A positive Bound reads as an inclusive range, so a Bound of 100 shows "0 to 99"; zero or
        // a negative bound gets the "below" wording instead.
        ImGui.TextUnformatted(table.Bound > 0
            ? $"Roll: a number from 0 to {table.Bound - 1}"
            : $"Roll: below {table.Bound}");

        // -1 stands for no required condition, so the Requires line is skipped.
        if (table.Requires != -1)
        {
            ImGui.AlignTextToFramePadding();
            ImGui.Text("Requires:");
            ImGui.SameLine();
            _links.Link($"Condition {table.Requires}", new ConditionSelection(table.Requires));
            EditorText.Note("Where that condition fails, nothing picks from this random table.");
        }

        // One line per option, in order, with the bounds of its range.
        ImGui.PushID("ranges");
        for (int index = 0; index < table.Options.Count; index++)
        {
            RandomTableOption option = table.Options[index];
            // Each option's bounds come from its own condition record and are cast to ushort, so
            // they print unsigned, with a stored -1 printing as 65535.
            MissionCondition14 record = ConditionEditing.Record(document, option.Range);
            ImGui.PushID(index);
            ImGui.Text($"Option {index + 1}:");
            ImGui.SameLine();
            _links.Link($"Condition {option.Range}", new ConditionSelection(option.Range));
            // SameLine(0, 0) joins the bounds text to the link with no gap.
            ImGui.SameLine(0, 0);
            ImGui.TextUnformatted($", {(ushort)record.FlagIndexOrRangeLower} to {(ushort)record.OperatorOrRangeUpperOrResult}");
            ImGui.PopID();
        }

        ImGui.PopID();

        if (table.SameKey.Count > 0)
        {
            ImGui.Text("Also under this key:");
            // Each condition under the same key gets its own ID, so links with equal labels do not
            // collide.
            foreach (short other in table.SameKey)
            {
                ImGui.PushID($"key{other}");
                _links.Link($"Condition {other}", new ConditionSelection(other));
                ImGui.PopID();
            }
        }
    }

    /// <summary>
    /// Draws the random table a record picks from, with the option the scene shows.
    /// </summary>
    public void DrawPickedTable(int row, short guid)
    {
        // Nothing is drawn where the record picks from no table.
        if (RandomTableEditing.TableOf(_editor.Source, row, guid) is not { } table)
        {
            return;
        }

        ImGui.PushID("table");
        ImGui.AlignTextToFramePadding();
        ImGui.Text("Random table:");
        // TitleOf falls back to "Condition N" when the table cannot be read, so the link is still
        // drawn.
        _links.Link(TitleOf(table), new ConditionSelection(table));
        DrawShown(row, guid, table);
        ImGui.PopID();
    }

    /// <summary>
    /// Draws the random table a route picks its waypoints from.
    /// </summary>
    public void DrawRouteTable(short guid)
    {
        // Both a table under the route row and a readable table are needed; where either is
        // missing, nothing is drawn.
        if (RandomTableEditing.TableOf(_editor.Source, RouteRow, guid) is not { } team || _tables.Read(team) is not { } table)
        {
            return;
        }

        ImGui.PushID("routeTable");
        ImGui.AlignTextToFramePadding();
        // With a shown option the line names its number, otherwise only the table it picks from.
        ImGui.Text(ShownAt(RouteRow, guid, table) is { } index
            ? $"Its waypoints are option {index + 1} of"
            : "It picks its waypoints from");
        ImGui.SameLine();
        _links.Link(_tables.Title(table), new ConditionSelection(team));
        EditorText.Note("Editing them changes that option wherever it is picked.");
        ImGui.PopID();
    }

    private void DrawShown(int row, short guid, short table)
    {
        // A table that cannot be read is treated like one whose options the scene shows none of.
        if (_tables.Read(table) is { } read && ShownAt(row, guid, read) is { } index)
        {
            EditorText.Wrapped($"The scene shows option {index + 1}: {_tables.Option(read, index)}.");
            return;
        }

        EditorText.Note("The scene shows none of its options, so it keeps its own details.");
    }

    /// <summary>
    /// The index of the table's option the scene shows for the record, or null where it shows
    /// none of them.
    /// </summary>
    internal int? ShownAt(int row, short guid, RandomTable table)
    {
        MissionDocument document = _editor.Source;
        // A result needs the record's key record, a pick through that key on this same table, and
        // a shown option with a Record; any missing piece gives null.
        if (RandomTableEditing.KeyRecord(document, row, guid) is not { } key ||
            RandomTableEditing.PickOf(document, key) is not { Table: var tableGuid, Shown: { Record: not null } option }
            || tableGuid != table.Guid)
        {
            return null;
        }

        // Options are matched by Range, and the -1 FindIndex gives for a range outside the table
        // becomes null.
        int index = table.Options.ToList().FindIndex(own => own.Range == option.Range);
        return index < 0 ? null : index;
    }

    private string TitleOf(short table)
        => _tables.Read(table) is { } read ? _tables.Title(read) : $"Condition {table}";

    /// <summary>
    /// The word for the kind of object placed.
    /// </summary>
    internal static string Noun(SceneObject placed) => placed.Placement.Kind switch
    {
        MissionUnitKind.MissionHerc => "HERC",
        MissionUnitKind.Flyer => "flyer",
        _ => placed.Object is BaseObject game && game.Type.IsVehicle ? "ground vehicle" : "structure",
    };

    /// <summary>
    /// The highlighted option's text colour.
    /// </summary>
    private static readonly Vector4 HighlightColor = new(1.00f, 0.85f, 0.10f, 1.00f);
}
