/*
 * Removes mission positions that nothing uses, as an undoable edit, and asks first when doing so
 * would shrink the play area. Request decides whether to ask, Draw shows the modal prompt each
 * frame until a button resolves it, and RunRequest applies whatever was approved. These three
 * share the request flags, so RunRequest must be called after Request or Draw for the removal to
 * happen. UnusedPoints.Find with true includes positions on the play area's edge, and with false
 * leaves them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brirator.Engine.Platform;
using Brirator.Engine.World;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// Removes the planning positions the mission never uses.
///
/// Removing a position on the edge of the play area shrinks it. When that would happen,
/// the player is asked first and shown the size before and after.
/// </summary>
sealed class UnusedPointRemover
{
    /// <summary>
    /// The text after "###" is the popup's ImGui ID, so the visible title can change without
    /// breaking OpenPopup and BeginPopupModal matching.
    /// </summary>
    const string PromptTitle = "Remove unused positions###unused-positions";

    readonly MissionDocument _source;
    readonly EditHistory _history;
    readonly SceneSync _sync;

    /// <summary>
    /// _requested holds an approved removal until RunRequest, _edges says whether edge positions go
    /// too, _asking keeps the prompt alive, and _raised keeps OpenPopup to a single call per
    /// prompt.
    /// </summary>
    bool _requested;
    bool _edges;
    bool _asking;
    bool _raised;

    public UnusedPointRemover(MissionDocument source, EditHistory history, SceneSync sync)
    {
        _source = source;
        _history = history;
        _sync = sync;
    }

    /// <summary>How many positions the mission leaves unused, for the menu item.</summary>
    public int Count => UnusedPoints.Find(_source, true).Count;

    /// <summary>
    /// Asks for confirmation when removing them would change the play area, and otherwise
    /// removes them straight away.
    /// </summary>
    public void Request()
    {
        // With no prompt, every unused position is removed, including those on the edge.
        _edges = true;
        // The prompt is needed only when the box around the remaining positions differs from the
        // box around all of them.
        if (PlayArea([]) != PlayArea(UnusedPoints.Find(_source, true)))
        {
            _asking = true;
            _raised = false;
            return;
        }

        _requested = true;
    }

    public void Draw()
    {
        if (!_asking) return;

        if (!_raised)
        {
            ImGui.OpenPopup(PromptTitle);
            _raised = true;
        }

        ImGui.SetNextWindowSize(new Vector2(ScaledImGui.Scaled(408), 0));
        ImGuiViewportPtr view = ImGui.GetMainViewport();
        ImGui.SetNextWindowPos(view.GetCenter(), ImGuiCond.Appearing, new Vector2(0.5f, 0.5f));
        // If the popup was closed by other means, asking ends and nothing is removed.
        if (!ImGui.BeginPopupModal(PromptTitle, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove))
        {
            _asking = false;
            return;
        }

        var removed = UnusedPoints.Find(_source, true);
        // For example, 5 unused positions with 3 found without the edge flag gives 2 at the edge
        // and 3 others.
        int atEdge = removed.Count - UnusedPoints.Find(_source, false).Count;
        EditorText.Wrapped(atEdge == 1
            ? "One unused position is on the edge of the play area."
            : $"{atEdge} unused positions are on the edge of the play area.");
        EditorText.Wrapped(Shrink(removed));
        if (atEdge < removed.Count)
        {
            EditorText.Wrapped(removed.Count - atEdge == 1
                ? "One other unused position is removed either way."
                : $"{removed.Count - atEdge} other unused positions are removed either way.");
        }
        ImGui.Separator();

        int choice = -1;
        // "Keep them" is offered only when some non-edge positions exist, so a remove-the-rest
        // choice is possible.
        if (ImGui.Button(atEdge < removed.Count ? "Remove them too"
            : "Remove them")) choice = 1;
        if (atEdge < removed.Count)
        {
            ImGui.SameLine();
            if (ImGui.Button("Keep them")) choice = 0;
        }
        ImGui.SameLine();
        if (ImGui.Button("Cancel") || ImGui.IsKeyPressed(ImGuiKey.Escape)) choice = 2;
        if (choice is 0 or 1)
        {
            // "Keep them" (choice 0) removes only the non-edge positions.
            _edges = choice == 1;
            _requested = true;
        }
        if (choice != -1)
        {
            _asking = false;
            ImGui.CloseCurrentPopup();
        }
        ImGui.EndPopup();
    }

    /// <summary>
    /// The play area is the box around the X and Y of every position not in the removed list.
    /// </summary>
    MissionBox PlayArea(IReadOnlyList<short> removed) =>
        MissionBox.Of(_source.Layout.Entries<MapPoint22>()
            .Where(entry => !removed.Contains(entry.Guid))
            .Select(entry => new Numerics.Vec3i(entry.Fields.X, entry.Fields.Y, 0))
            .ToList());

    string Shrink(IReadOnlyList<short> removed)
    {
        MissionBox before = PlayArea([]), after = PlayArea(removed);
        string border = "the heads-down map's red border, the edge where the player is warned APPROACHING MISSION ZONE BOUNDARY, and the line "
            + MissionText.Metres(110000) + " beyond it where the mission is aborted";
        // Removing every position leaves an empty box, so there is no size to report.
        return after.IsEmpty ? "Removing them leaves the mission with no positions, and so no play area: no " + border + "."
            : $"Removing them shrinks the play area from {Size(before)} to {Size(after)}, which moves {border}.";
    }

    static string Size(MissionBox box) =>
        MissionText.Metres(box.Width) + " × " + MissionText.Metres(box.Height);

    /// <summary>Removes at once what the last Request approved, or leaves it asked for.</summary>
    public void RunRequest()
    {
        if (!_requested) return;
        _requested = false;
        bool edges = _edges;
        // The search is repeated when the edit runs, so a mission with nothing left to remove
        // records no edit.
        if (UnusedPoints.Find(_source, edges).Count == 0) return;
        var source = _source;
        _history.Record(new RecordsEdit(_sync,
            _sync.Run(() => UnusedPoints.Remove(source, edges))));
    }
}
