using System.Numerics;
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Msn;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// An overlay in the viewport's lower-left corner counting the mission's HERCs, flyers,
/// structures and vehicles, positions, map markers and objects against retail's limits, each
/// line coloured when its count tops the limit, with a tooltip on hover.
/// </summary>
internal static class RosterCountsOverlay
{
    private const int PointRow = 6;
    private const int MechRow = 12;
    private const int FlyerRow = 13;
    private const int BaseRow = 14;

    private static readonly Vector4 OverInRetailColor = new(0.90f, 0.35f, 0.30f, 1f);
    private static readonly Vector4 OverInBriratorColor = new(0.90f, 0.78f, 0.25f, 1f);
    private const float Margin = 12f;

    private const string PastRosterLimit = "In retail, past the limit the mission's load overwrites other data. BRIRATOR has no limit, but the editor adds none past it, so the mission stays playable in retail, unless Mission Settings > General has it playable in BRIRATOR only.";

    public static void Draw(MissionLayout layout, Vector2 display, float viewportLeft)
    {
        float inset = ScaledImGui.Scaled(Margin);
        // A pivot of (0, 1) pins the window's lower-left corner, inset from the viewport's left
        // edge and the display's bottom.
        ImGui.SetNextWindowPos(new Vector2(viewportLeft + inset, display.Y - inset),
            ImGuiCond.Always, new Vector2(0, 1));
        ImGui.PushStyleColor(ImGuiCol.WindowBg, new Vector4(0, 0, 0, 0.25f));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowBorderSize, 0f);
        // NoInputs lets clicks pass through to the viewport. That is why Tooltip hit-tests
        // rectangles itself.
        ImGui.Begin("##roster-counts",
            ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.AlwaysAutoResize |
            ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoFocusOnAppearing | ImGuiWindowFlags.NoNav |
            ImGuiWindowFlags.NoInputs);

        Line(layout, "HERCs", MechRow);
        // Each Tooltip call must come right after its Line or Count, because it reads the last
        // item's rectangle.
        Tooltip("Every HERC the mission places, under any condition. The player and the player's squadmates take two HERC slots each. " + PastRosterLimit);
        Line(layout, "Flyers", FlyerRow);
        Tooltip("Every flyer the mission places, under any condition. " + PastRosterLimit);
        Line(layout, "Buildings & vehicles", BaseRow);
        Tooltip("Every structure and ground vehicle the mission places, under any condition; the two share these slots. " + PastRosterLimit);

        Count(layout, "Positions", SkipArrayLimits.Count(layout, PointRow),
            SkipArrayLimits.Cap(PointRow));
        Tooltip("Every position a group, object, waypoint or trigger area stands on, under any condition, a shared one counted once, and every position left unused, which Edit > \"Remove unused positions\" removes. In retail, past the limit the mission crashes as it loads; BRIRATOR loads it.");
        Count(layout, "Map markers", MapMarkerLimits.Count(layout), MapMarkerLimits.Cap);
        Tooltip("The heads-down map gives every HERC, flyer, structure and vehicle a marker, the squad's machines included, plus one per waypoint of the squad's first order's route after its start (up to nine) and one for the nav marker. In retail, past the limit the mission crashes as it starts; BRIRATOR runs it and draws every marker.");
        Count(layout, "Objects", ObjectLimits.Count(layout), ObjectLimits.Cap);
        Tooltip("Every HERC, flyer, structure and vehicle the mission places, under any condition, the squad's machines included. Each keeps track of which others it has spotted and can see, with room for this many. In retail, past the limit those records spill into other objects' data, which can crash the mission soon after it starts; BRIRATOR runs it.");

        ImGui.End();
        // Pops run after End, in the reverse order of their pushes.
        ImGui.PopStyleVar();
        ImGui.PopStyleColor();
    }

    /// <summary>
    /// Shows the text in a tooltip while the mouse is over the last item.
    /// </summary>
    private static void Tooltip(string text)
    {
        // The window takes no inputs, so item hover queries would not report it. The item's
        // rectangle is tested directly instead.
        if (!ImGui.IsMouseHoveringRect(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), false))
        {
            return;
        }

        ImGui.BeginTooltip();
        // Inside the tooltip window the wrap position is local, so it acts as the text width.
        ImGui.PushTextWrapPos(ScaledImGui.Scaled(TooltipWidth));
        ImGui.TextUnformatted(text);
        ImGui.PopTextWrapPos();
        ImGui.EndTooltip();
    }

    // Wide enough for a tooltip to read as a passage rather than a column.
    private const float TooltipWidth = 400;

    private static void Line(MissionLayout layout, string label, int row)
        => Count(layout, label, RosterLimits.Slots(layout, row), RosterLimits.Cap(row));

    private static void Count(MissionLayout layout, string label, int count, int cap)
    {
        // A count equal to the cap is not marked; only counts past it are.
        bool over = count > cap;
        if (over)
        {
            // Yellow is used when the mission is playable in BRIRATOR only, and red when it must
            // also run in retail.
            ImGui.PushStyleColor(ImGuiCol.Text, layout.BriratorOnly ? OverInBriratorColor : OverInRetailColor);
        }

        // For example, "HERCs: 9/8" normally, or "HERCs: 9 (retail limit 8)" when the mission is
        // BRIRATOR-only.
        ImGui.TextUnformatted(layout.BriratorOnly ? $"{label}: {count} (retail limit {cap})" : $"{label}: {count}/{cap}");

        if (over)
        {
            ImGui.PopStyleColor();
        }
    }
}
