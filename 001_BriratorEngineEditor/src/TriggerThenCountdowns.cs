/*
 * Draws, in an ImGui editor panel, the countdowns a trigger starts. Each one appears either as an
 * open tree block with what happens when it runs out nested beneath it, or as a link with its
 * delay and the triggers it fires. The chain set holds the run-out action sets already open on the
 * current path, so the recursion through drawRunsOut and summaryRunsOut stops on a cycle or past
 * OpenLevels. Delay edits and removals are not applied here but handed to the ActionEditor as
 * requests. A confirmation modal appears first only when removing would change more than the
 * countdown itself.
 */
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Platform;
using ImGuiNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brirator.Engine.Editor;

// The countdowns a trigger starts, and what happens when each of them runs out.
internal sealed class TriggerThenCountdowns(MissionIndex index, ActionEditor editor, PanelLinks links,
    Action<short, bool, HashSet<short>> drawRunsOut, Action<short, HashSet<short>> summaryRunsOut)
{
    /// <summary>
    /// Unscaled width of the delay field; it is scaled at draw time and also counted in the room
    /// reserved beside the link in DrawBlock.
    /// </summary>
    private const float DelayWidth = 70f;
    /// <summary>
    /// The title is also the popup's ID. Draw pushes a per-countdown ID before DrawRemove and
    /// DrawConfirm run, so each countdown gets its own dialog.
    /// </summary>
    private const string ConfirmTitle = "Remove the countdown?";
    // How deep countdowns open inside one another before they are shown as links instead.
    private const int OpenLevels = 2;

    /// <summary>
    /// A single field serves every countdown; it is handed the countdown on each call.
    /// </summary>
    private readonly CountdownDelayField _delay = new();
    private MissionDocument Source => editor.Source;
    private MissionNames Names => links.Names;

    /// <summary>
    /// Returns false and draws nothing for an empty list, and true otherwise. Entries whose
    /// countdown has no ActionTimer30 record are skipped.
    /// </summary>
    public bool Draw(short guid, IReadOnlyList<StartsCountdown> countdowns, bool locked, HashSet<short> chain)
    {
        if (countdowns.Count == 0)
        {
            return false;
        }

        ImGui.Text("Starts these countdowns:");
        ImGui.Indent();
        foreach (var starts in countdowns)
        {
            var timer = index.Layout.Entry<ActionTimer30>(starts.Countdown)?.Fields;
            if (timer is null)
            {
                continue;
            }

            // Keeps "##block", "##delay", "Remove" and the confirm popup distinct when several
            // countdowns share one panel.
            ImGui.PushID($"starts{starts.Countdown}");
            var own = DelayedActions.Of(Source, starts.Countdown);
            // own is -1 when nothing happens on run-out. Example: with a chain of 2 the block
            // opens and adds own, making 3, so countdowns nested inside it fail the test and are
            // drawn as links.
            if (own != -1 && !chain.Contains(own) && chain.Count <= OpenLevels)
            {
                DrawBlock(guid, starts.Countdown, timer.Delay, own, locked, chain);
            }
            else
            {
                DrawLinked(guid, starts.Countdown, timer.Delay, locked);
            }
            ImGui.PopID();
        }

        ImGui.Unindent();
        return true;
    }

    // A countdown in a summary line, with what happens when it runs out beneath it.
    public void DrawSummary(short countdown, HashSet<short> chain)
    {
        // Leaves room after the link for the " starts" text drawn on the same line.
        links.Countdown(countdown, EditorText.AfterRoom(" starts"));
        EditorText.After(" starts");
        var own = DelayedActions.Of(Source, countdown);
        // Uses the same limits as Draw, written the other way round.
        if (own == -1 || chain.Contains(own) || chain.Count > OpenLevels)
        {
            return;
        }

        ImGui.Indent();
        ImGui.Text("when it runs out:");
        ImGui.Indent();
        // The set is added to only around the recursion, so it holds just the current path and
        // sibling countdowns can still open the same actions.
        chain.Add(own);
        summaryRunsOut(own, chain);
        chain.Remove(own);
        ImGui.Unindent();
        ImGui.Unindent();
    }

    // A countdown shown where it starts, with what happens when it runs out underneath it.
    private void DrawBlock(short guid, short countdown, short seconds, short own, bool locked, HashSet<short> chain)
    {
        ImGui.AlignTextToFramePadding();
        // AllowItemOverlap lets the link, field and button on the same line still take clicks over
        // the tree node.
        var open = ImGui.TreeNodeEx("##block", ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.AllowItemOverlap);
        ImGui.SameLine();
        // The clock text is shown only from 60 seconds up. Below that, the "s" suffix alone is
        // shown.
        var clock = seconds >= 60 ? MissionText.Duration(seconds) : null;
        var spacing = ImGui.GetStyle().ItemSpacing.X;
        // Room to keep free right of the link: delay field, "s", the optional clock and the Remove
        // button, each with item spacing. For 90 seconds the clock's width is included.
        var width = ScaledImGui.Scaled(DelayWidth) + spacing
            + EditorText.TextRoom("s") + spacing
            + (clock is not null ? EditorText.TextRoom(clock) + spacing : 0f)
            + EditorText.ButtonRoom("Remove");
        links.Link("Countdown", new TimerSelection(countdown), width);

        ImGui.SameLine();
        DrawDelay(guid, countdown, seconds, locked);
        ImGui.SameLine();
        ImGui.TextUnformatted("s");
        if (clock is not null)
        {
            ImGui.SameLine();
            ImGui.TextUnformatted(clock);
        }

        ImGui.SameLine();
        DrawRemove(guid, countdown, own, locked);
        // TreePop is owed only when the node is open; the Remove button and delay field are still
        // drawn when it is collapsed.
        if (!open)
        {
            return;
        }

        chain.Add(own);
        drawRunsOut(own, locked, chain);
        chain.Remove(own);
        ImGui.TreePop();
    }

    // A countdown shown as a link, with its delay and the triggers it fires.
    private void DrawLinked(short guid, short countdown, short seconds, bool locked)
    {
        // own is looked up again because this path is also taken when own is -1 or already in the
        // chain.
        links.Countdown(countdown, EditorText.ButtonRoom("Remove"));
        ImGui.SameLine();
        DrawRemove(guid, countdown, DelayedActions.Of(Source, countdown), locked);

        ImGui.AlignTextToFramePadding();
        ImGui.Text("Delay (s):");
        ImGui.SameLine();
        DrawDelay(guid, countdown, seconds, locked);
        ImGui.SameLine();
        ImGui.TextUnformatted(MissionText.Duration(seconds));

        // Entries of -1 are left out, so only real triggers count toward "fires nothing yet".
        var fired = TimerEditing.Fired(Source, countdown).Where(trigger => trigger != -1).ToList();
        ImGui.AlignTextToFramePadding();
        ImGui.Text(fired.Count > 0 ? "then fires:" : "then fires nothing yet.");
        for (var i = 0; i < fired.Count; i += 1)
        {
            var trigger = fired[i];
            // Only the first trigger link shares the line with the heading; the rest go on lines
            // of their own.
            if (i == 0)
            {
                ImGui.SameLine();
            }

            ImGui.PushID(trigger);
            links.Trigger(trigger);
            ImGui.PopID();
        }
    }

    private void DrawDelay(short guid, short countdown, short seconds, bool locked)
    {
        ImGui.SetNextItemWidth(ScaledImGui.Scaled(DelayWidth));
        ImGui.BeginDisabled(locked);
        // A value comes back only when the field yields a new delay, and that value goes to the
        // editor as a request.
        if (_delay.Draw("##delay", countdown, seconds) is { } next)
        {
            editor.RequestCountdownDelay(guid, countdown, next);
        }

        ImGui.EndDisabled();
    }

    private void DrawRemove(short guid, short countdown, short own, bool locked)
    {
        ImGui.BeginDisabled(locked);
        if (ImGui.SmallButton("Remove"))
        {
            // When the removal is refused or changes nothing beyond the countdown, the request
            // goes straight to the editor without a dialog.
            var removal = DelayedActions.Removal(Source, countdown);
            if (removal.Refusal is null && Changes(removal))
            {
                ImGui.OpenPopup(ConfirmTitle);
            }
            else
            {
                editor.RequestRemoveCountdown(guid, countdown);
            }
        }

        ImGui.EndDisabled();
        // The tooltip names what goes with the countdown: its run-out actions, or otherwise the
        // triggers it stops firing.
        EditorText.Tooltip(own != -1
            ? "Deletes the countdown and what happens when it runs out."
            : TimerEditing.Fired(Source, countdown).Any(trigger => trigger != -1)
                ? "Deletes the countdown. The triggers it fires stay in the mission, but it no longer fires them."
                : "Deletes the countdown.");
        // Runs every frame for each countdown but returns at once unless this countdown's popup is
        // open.
        DrawConfirm(guid, countdown);
    }

    // The dialog says what removing the countdown also does, and only appears when it does something.
    // Only an action that sets a value or sends a message can do that on its own: deleting an
    // action with none is harmless.
    private bool Changes(TimerRemoval removal)
        => removal.Groups.Count > 0 || removal.Orders.Count > 0 || removal.Timers.Count > 1
            || removal.Actions.Any(SetsOrSends);

    /// <summary>
    /// A counter pair that is filled, or a message index of zero or more, counts as a side effect.
    /// </summary>
    private bool SetsOrSends(short action)
        => ActionEditing.FilledPairs(ActionEditing.CounterPairs(Source, action)) > 0
            || ActionEditing.Message(Source, action) >= 0;

    private void DrawConfirm(short guid, short countdown)
    {
        if (!ImGui.IsPopupOpen(ConfirmTitle))
        {
            return;
        }

        // A height of zero lets the modal grow to fit its content.
        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(408f), 0f));
        // Centred only as it appears, so it stays put afterwards.
        ImGui.SetNextWindowPos(ImGui.GetMainViewport().GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        if (!ImGui.BeginPopupModal(ConfirmTitle, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            return;
        }

        // Closes the dialog if the countdown record is gone while it is open.
        if (index.Layout.Entry<ActionTimer30>(countdown) is null)
        {
            ImGui.CloseCurrentPopup();
            ImGui.EndPopup();
            return;
        }

        // Recomputed each frame so the lists follow the current document.
        var removal = DelayedActions.Removal(Source, countdown);
        EditorText.Wrapped("This deletes the countdown and what happens when it runs out.");
        Listed("These groups will be in the mission from the start:", removal.Groups.Select(Names.GroupBrief));
        Listed("These orders will no longer end on a trigger:", removal.Orders.SelectMany(index.OrderSlots).Select(OrderName));
        // The first timer is skipped, matching Changes, which treats only more than one timer as a
        // change.
        Listed("These countdowns inside it are deleted too:", removal.Timers.Skip(1).Select(Names.Countdown));
        if (removal.Actions.Any(SetsOrSends))
        {
            ImGui.Spacing();
            EditorText.Wrapped("The campaign variables it sets and the messages it sends go with it.");
        }

        if (removal.Refusal is { } refused)
        {
            EditorText.Reason(refused);
        }

        ImGui.Separator();
        // Remove is disabled when the removal is refused, while Cancel stays usable.
        ImGui.BeginDisabled(removal.Refusal is not null);
        if (ImGui.Button("Remove"))
        {
            editor.RequestRemoveCountdown(guid, countdown);
            ImGui.CloseCurrentPopup();
        }

        ImGui.EndDisabled();
        ImGui.SameLine();
        if (ImGui.Button("Cancel"))
        {
            ImGui.CloseCurrentPopup();
        }

        ImGui.EndPopup();
    }

    private static void Listed(string heading, IEnumerable<RecordName> names)
    {
        // Materialized once so that an empty list skips the heading too.
        var list = names.ToList();
        if (list.Count == 0)
        {
            return;
        }

        ImGui.Spacing();
        EditorText.Wrapped(heading);
        ImGui.Indent();
        foreach (var name in list)
        {
            NameText.Draw(name);
        }

        ImGui.Unindent();
    }

    private RecordName OrderName(EndsOrder order)
    {
        var group = Names.GroupBrief(order.Group);
        // Slots are zero-based, so slot 0 becomes Ordinal(1); the with expression keeps the group
        // name's other fields.
        return group with { Text = $"{MissionText.Ordinal(order.Slot + 1)} order of {group.Text}" };
    }
}
