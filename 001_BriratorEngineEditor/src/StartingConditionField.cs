/*
 * Draws the editor row for an object's starting condition: HERCs get a dropdown of damage bands,
 * and other objects that carry one get a typed percentage kept to 0-100. Each frame, Draw checks
 * that the object carries a condition and is in the layout, then reads its current value. The
 * control is disabled while the editor gives a reason it is fixed, and the row ends with the
 * mission's per-condition overrides and the editor's last failure. Every change goes through the
 * editor's Request, and the structure field keeps a draft across frames so typing survives until
 * the field is released.
 */
using System;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Platform;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// An object's starting condition, as the editor sets it (<see cref="StartingConditionEditor"/>): an HERC's band
/// (<see cref="StartingConditionField.HercBands"/>) or a structure's percentage; nothing for an object that carries
/// none (<see cref="StartingConditions.Carries"/>).
/// </summary>
internal sealed class StartingConditionField
{
    /// <summary>The object row that HERCs are in.</summary>
    private const int HercRow = 12;

    /// <summary>
    /// An HERC's five bands: the lowest value each takes, the value the editor writes for it, and what it does.
    /// </summary>
    private static readonly Band[] HercBands =
    {
        new(80, 100, "Undamaged", "It starts undamaged."),
        new(60, 70, "Lightly damaged", "It starts with light damage spread at random over its parts."),
        new(40, 50, "Damaged", "It starts with damage spread at random over its parts."),
        new(20, 30, "Badly damaged", "It starts with its reactor destroyed and heavy damage spread at random"
            + " over its parts. It leaves no salvage."),
        new(short.MinValue, 0, "Wreck", "It starts as a wreck: down with a leg destroyed, it can't move or be"
            + " targeted. It leaves no salvage."),
    };

    /// <summary>One HERC band: which readings it takes, and what the game writes for it.</summary>
    private sealed record Band(short Lowest, short Written, string Label, string Effect);

    /// <summary>
    /// Supplies the mission, the reason an object is fixed and the last failure, and is the only
    /// path by which a change is written.
    /// </summary>
    private readonly StartingConditionEditor _editor;

    /// <summary>The structure percentage in being typed, so the typing is not overwritten by the object in hand.</summary>
    private short? _draftFor;
    /// <summary>
    /// The typed value, which means something only while _draftFor holds this object's Guid.
    /// </summary>
    private int _draft;

    public StartingConditionField(StartingConditionEditor editor) => _editor = editor;

    /// <summary>Draws the picker; an object that carries none, none.</summary>
    public void Draw(ObjectKey key)
    {
        var source = _editor.Source;

        // An object missing from the layout draws nothing, and since this return comes before
        // PushID and BeginDisabled, nothing is left unpaired.
        if (!StartingConditions.Carries(key.Row) || source.Layout.Entry(key.Row, key.Guid) == null)
            return;

        var current = StartingConditions.Current(source, key.Row, key.Guid);

        // Why the object's starting condition cannot be changed, resolved again each frame.
        var why = _editor.WhyFixed(key);

        // Scopes the "##band" and "##percent" IDs so they don't clash with other widgets in the
        // same window.
        ImGui.PushID("startingCondition");
        ImGui.AlignTextToFramePadding();
        ImGui.Text("Starting condition:");
        ImGui.SameLine();
        // Must stay paired with EndDisabled below, so neither branch may return early.
        ImGui.BeginDisabled(why != null);

        if (key.Row == HercRow)
            DrawHerc(key, current);
        else
            DrawStructure(key, current);

        ImGui.EndDisabled();
        EditorText.Reason(why, "");
        DrawOverrides(source, key);
        EditorText.Reason(_editor.Failure, "");
        ImGui.PopID();
    }

    /// <summary>An HERC's: a dropdown of its bands, naming what the game writes for each (<see cref="HercBands"/>).</summary>
    private void DrawHerc(ObjectKey key, short current)
    {
        // A value between bands takes the first band whose lowest it reaches: 55 fails 80 and 60
        // but reaches 40, so it reads as Damaged.
        var band = BandOf(current);

        ImGui.SetNextItemWidth(-1);

        if (EditorText.BeginCombo("##band", band.Label))
        {
            foreach (var option in HercBands)
            {
                // Reselecting the band already shown requests nothing; records compare by value,
                // so this is a field-by-field match.
                if (ImGui.Selectable(option.Label, option == band) && option != band)
                    _editor.Request(key, option.Written);
            }

            ImGui.EndCombo();
        }

        // A record value that differs from its band's written value is stated as well: 55 reads as
        // Damaged, which writes 50, so the note adds "Its record states 55%."
        EditorText.Note(current == band.Written
            ? band.Effect
            : $"{band.Effect} Its record states {current}%.");
    }

    /// <summary>
    /// A structure's, as a percentage of its undamaged strength, typed and kept to 0-100.
    /// </summary>
    private void DrawStructure(ObjectKey key, short current)
    {
        // A draft for another object is dropped once no item is active, so selecting a different
        // object does not carry stale typing over to it.
        if (_draftFor is { } draft && draft != key.Guid && !ImGui.IsAnyItemActive())
            _draftFor = null;

        // While this object's draft exists, the field shows the typed value rather than the stored
        // one.
        var value32 = _draftFor == key.Guid ? _draft : current;
        ImGui.SetNextItemWidth(ScaledImGui.Scaled(56f));

        if (ImGui.InputInt("##percent", ref value32, 0, 0))
        {
            _draftFor = key.Guid;
            _draft = value32;
        }

        // Below 0 or from 100 up, it starts undamaged.
        var undamaged = current is < 0 or >= 100;
        EditorText.Tooltip(undamaged ? "It starts undamaged. 0% places it already collapsed." : null);

        // Committed on release, so each change is one undo entry rather than one per keystroke.
        if (ImGui.IsItemDeactivatedAfterEdit() && _draftFor == key.Guid)
        {
            _draftFor = null;
            // Out-of-range typing is pulled into range before the cast: 150 becomes 100 and -5
            // becomes 0.
            var settled = (short)Math.Clamp(_draft, 0, 100);

            // Releasing the field without a real change creates no request.
            if (settled != current)
                _editor.Request(key, settled);
        }

        ImGui.SameLine();
        ImGui.Text("%%");

        if (undamaged)
            return;

        // For example, a current value of 75 reads as "Each of its parts starts 25% damaged."
        EditorText.Note(current == 0
            ? "It starts already collapsed, showing its wreck where its type has one. Starting that way fires none of"
                + " its triggers and sets no campaign variables."
            : $"Each of its parts starts {100 - current}% damaged.");
    }

    /// <summary>Lists the starting conditions the mission gives this object under conditions of its own.</summary>
    private static void DrawOverrides(MissionDocument source, ObjectKey key)
    {
        // An object with no overrides draws neither the list nor the closing note.
        var overrides = StartingConditions.Overrides(source, key.Row, key.Guid);

        if (overrides.Count == 0)
            return;

        foreach (var step in overrides)
        {
            // -1 is the unconditional one.
            var rule = step.Condition == -1
                ? PresenceRule.Always
                : PresenceRules.ReadCondition(source, step.Condition).Rule;

            // Each override becomes one sentence, with its value phrased by Describe and its
            // condition by the presence sentence.
            EditorText.Wrapped($"It starts {Describe(key.Row, step.Value)} {PresenceSentences.Occasion(rule)}.");
        }

        EditorText.Note("A change here does not change it in those versions.");
    }

    /// <summary>One value as a phrase, by what the kind reads it as.</summary>
    private static string Describe(int row, short value)
    {
        // For example, an HERC at 55 becomes "Damaged" (55%), a structure at 120 becomes undamaged
        // (120%), and a structure at 40 becomes at 40%.
        if (row == HercRow)
            return $"\"{BandOf(value).Label}\" ({value}%)";

        return value switch
        {
            < 0 or >= 100 => $"undamaged ({value}%)",
            0 => "collapsed (0%)",
            _ => $"at {value}%",
        };
    }

    /// <summary>The HERC band an object's starting condition falls in; a negative value reads as undamaged.</summary>
    private static Band BandOf(short value) => value < 0
        ? HercBands[0]
        : HercBands.First(band => value >= band.Lowest);
}
