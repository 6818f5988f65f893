/*
 * Draws the editor panel for one countdown timer, looked up by guid in the mission layout, in
 * three parts: the trigger it starts under, its delay, and the triggers it fires when it runs out.
 * The panel never writes a change itself; each one goes to the shared TimerEditor as a request.
 * The editor's Failure text is shown at the bottom. When the editor gives any reason the countdown
 * is fixed, every control stays visible but disabled. PanelLinks supplies the names and the link
 * to each trigger the panel mentions.
 */
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>One countdown timer: when it starts counting, from how long, and what its running out fires.</summary>
internal sealed class CountdownView
{
    private readonly MissionIndex _index;
    private readonly TimerEditor _editor;
    private readonly PanelLinks _links;
    /// <summary>
    /// One field serves every countdown this view shows. It keeps a typed delay keyed by countdown
    /// guid across frames, so a value typed for one countdown is never committed to another. The
    /// typed value is dropped once a different countdown is drawn while no item is active.
    /// </summary>
    private readonly CountdownDelayField _delay = new();

    public CountdownView(MissionIndex index, TimerEditor editor, PanelLinks links)
    {
        _index = index;
        _editor = editor;
        _links = links;
    }

    public void Draw(short guid)
    {
        // A guid whose layout entry is missing, or is not a timer, draws nothing, not even the
        // Delete button.
        if (_index.Layout.Entry<ActionTimer30>(guid)?.Fields is not { } timer)
        {
            return;
        }

        var locked = _editor.WhyFixed(guid) is not null;
        var name = _links.Names.Countdown(guid);
        EditorText.Wrapped(name.Text);
        if (name.Number is { } number)
        {
            ImGui.TextDisabled(number);
        }

        ImGui.Separator();
        DrawStart(guid, timer, locked);
        DrawDelay(guid, timer.Delay, locked);
        DrawFired(guid, locked);

        ImGui.Separator();
        ImGui.BeginDisabled(locked);
        if (ImGui.Button("Delete"))
        {
            _editor.RequestDelete(guid);
        }

        ImGui.EndDisabled();
        EditorText.Reason(_editor.Failure);
    }

    /// <summary>The trigger counting starts under, or the start of the mission when it has none.</summary>
    private void DrawStart(short guid, ActionTimer30 countdown, bool locked)
    {
        // -1 stands for no trigger, which both the combo's offStart wording and the else branch
        // below treat as the start of the mission.
        var starts = TimerEditing.Start(_editor.Source, guid);
        Label("Starts when");
        ImGui.BeginDisabled(locked);
        if (ActionChoice.Draw("##start", starts, _index, _links.Names,
                atStart: true, currentDescription: null, offStart: "The mission starts") is { } chosen)
        {
            _editor.RequestStart(guid, chosen);
        }

        ImGui.EndDisabled();
        if (starts != -1)
        {
            _links.Trigger(starts);
            EditorText.Note("It counts down once that trigger activates.");
        }
        else
        {
            EditorText.Note("It counts down from the start of the mission.");
        }
    }

    private void DrawDelay(short guid, short seconds, bool locked)
    {
        Label("Delay (s)");
        ImGui.BeginDisabled(locked);
        // This is non-null only when editing ends with a changed value, clamped to 0..32767.
        // Typing 40000 over a 60 s delay commits 32767, while retyping 60 commits nothing.
        if (_delay.Draw("##delay", guid, seconds) is { } typed)
        {
            _editor.RequestDelay(guid, typed);
        }

        ImGui.EndDisabled();
        EditorText.Note(CountdownDelayField.Note(seconds));
    }

    /// <summary>
    /// What the countdown's running out sets off: any number of triggers, all fired at once.
    /// </summary>
    private void DrawFired(short guid, bool locked)
    {
        ImGui.Spacing();
        ImGui.Text("When it runs out, fires:");
        ImGui.Indent();
        var fired = TimerEditing.Fired(_editor.Source, guid);
        var any = false;
        // Slots are walked by index, not compacted, so each request names the slot it edits, and
        // -1 marks an empty slot.
        for (var slot = 0; slot < fired.Length; slot++)
        {
            var action = fired[slot];
            if (action == -1)
            {
                continue;
            }

            any = true;
            // Every slot's combo and Remove button share the same labels, so the slot number keeps
            // their ImGui ids apart.
            ImGui.PushID($"fired{slot}");
            ImGui.BeginDisabled(locked);
            ImGui.SetNextItemWidth(ScaledImGui.Scaled(150f));
            if (ActionChoice.Draw("##fired", action, _index, _links.Names,
                    atStart: false, currentDescription: null, offStart: "None") is { } changed)
            {
                _editor.RequestFired(guid, slot, changed);
            }

            ImGui.SameLine();
            if (ImGui.SmallButton("Remove"))
            {
                _editor.RequestRemoveFired(guid, slot);
            }

            ImGui.EndDisabled();
            _links.Trigger(action);
            ImGui.PopID();
        }

        if (!any)
        {
            EditorText.Note("No trigger yet: it fires nothing.");
        }

        var addWhy = _editor.WhyNoAddFired(guid);
        // Adding is blocked by the panel lock or by the editor's own reason. That reason is
        // printed below even while the panel is locked.
        ImGui.BeginDisabled(locked || addWhy is not null);
        ImGui.SetNextItemWidth(ScaledImGui.Scaled(150f));
        if (NameText.BeginCombo("##addfired", new RecordName("Add a trigger")))
        {
            if (ImGui.Selectable("New trigger"))
            {
                _editor.RequestNewFired(guid);
            }

            foreach (var trigger in _index.Actions)
            {
                var target = trigger.Guid;
                if (NameText.Selectable(_links.Names.Trigger(target), $"add{target}", false))
                {
                    _editor.RequestAddFired(guid, target);
                }
            }

            ImGui.EndCombo();
        }

        ImGui.EndDisabled();
        EditorText.Reason(addWhy);
        if (any)
        {
            EditorText.Note("It fires every one of them at once.");
        }

        ImGui.Unindent();
    }

    private static void Label(string text)
    {
        ImGui.AlignTextToFramePadding();
        ImGui.Text(text);
        ImGui.SameLine(ScaledImGui.Scaled(90f));
        // A width of -1 makes the widget the caller draws next fill the rest of the row after the
        // 90-unit label column.
        ImGui.SetNextItemWidth(-1f);
    }
}
