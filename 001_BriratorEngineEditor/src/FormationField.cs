using System.Numerics;
using ImGuiNET;
using Brirator.Engine.Numerics;
using Brirator.Engine.World;
using Brirator.Engine.Sim;

namespace Brirator.Engine.Editor;

/// <summary>The shape a group flies in, with the places it would stand at shown as a list and a diagram.</summary>
/// <remarks>
/// Not thread safe: immediate mode. <see cref="Draw"/> only reads; the edit it queues is run between
/// two frames by <see cref="FormationEditor.RunRequest"/>.
/// </remarks>
internal sealed class FormationField
{
    private readonly FormationEditor _editor;

    public FormationField(FormationEditor editor) => _editor = editor;

    /// <summary>Draws <paramref name="group"/>'s formation and, unfolded, the places it lays.</summary>
    public void Draw(PlannedGroup group)
    {
        MissionUnitKind kind = group.Kind;
        int id = group.Setup.FormationId;
        // A non-null reason disables the combo and is shown as its tooltip.
        string? why = _editor.WhyFixed(group.Guid);

        ImGui.PushID("formation");

        ImGui.AlignTextToFramePadding();
        // AllowOverlap lets the combo placed on the same line receive clicks over the node's row.
        bool open = ImGui.TreeNodeEx("Formation:##foldout", ImGuiTreeNodeFlags.AllowOverlap);
        ImGui.SameLine();

        ImGui.SetNextItemWidth(-1f);
        ImGui.BeginDisabled(why is not null);
        if (EditorText.BeginCombo("##choice", Label(kind, id)))
        {
            // Ids run from 0 to Count - 1. A stored id outside that range is labelled "None" and
            // matches no entry.
            for (int i = 0; i < _editor.Count(kind); i++)
            {
                // Only queued. The combo still shows the old formation until RunRequest has run
                // between frames.
                if (ImGui.Selectable(Label(kind, i), i == id))
                    _editor.Request(group.Guid, (short)i);
                if (ImGui.IsItemHovered())
                {
                    ImGui.BeginTooltip();
                    float size = ImGui.GetFontSize();
                    Diagram(kind, i, new Vector2(size * 14f, size * 10f));
                    ImGui.EndTooltip();
                }
            }
            ImGui.EndCombo();
        }
        ImGui.EndDisabled();
        EditorText.Tooltip(why);

        if (open)
        {
            DrawDetails(group, why);
            ImGui.TreePop();
        }

        // Shown whether or not the section is unfolded.
        EditorText.Reason(_editor.Failure, "Not changed: ");
        ImGui.PopID();
    }

    /// <summary>The places the unfolded section shows, and whatever is wrong with reading them.</summary>
    private void DrawDetails(PlannedGroup group, string? why)
    {
        MissionUnitKind kind = group.Kind;
        int id = group.Setup.FormationId;

        EditorText.Reason(why);

        IReadOnlyList<FormationPlace> places = _editor.Places(kind, id);
        if (places.Count == 0)
        {
            EditorText.Note("Every member stands on the group's position.");
        }
        else
        {
            float width = ImGui.GetContentRegionAvail().X;
            // Height is the smaller of three quarters of the width and 12 font heights. For
            // example, width 400 and font 16 give min(300, 192) = 192.
            Diagram(kind, id, new Vector2(width, MathF.Min(width * 0.75f, ImGui.GetFontSize() * 12f)));

            // Distance from the leader at (0, 0), truncated to whole units. For example, (30, 40)
            // gives 50.
            int radius = places.Max(place => (int)MathF.Sqrt(place.X * (float)place.X + place.Y * (float)place.Y));
            EditorText.Note("Front is up; the filled marker is the leader, place 1. The farthest place is "
                + $"{MissionText.Metres(radius)} from it.");

            // A structure turns to the way its line points (BaseFormationOffset.HeadingNudge).
            if (kind == MissionUnitKind.Base)
                EditorText.Note("A structure standing on a place faces the way its line points.");
        }

        // A new formation without a base pad also clears the group's ground painting.
        if (kind == MissionUnitKind.Base && group.Setup.PaintsGround)
            EditorText.Note("Picking a formation with no base pad also stops the group laying one.");
    }

    /// <summary>The combo entry for a formation -- its place count, and whether a base pad is laid
    /// under a structure standing in it.</summary>
    private string Label(MissionUnitKind kind, int id)
    {
        if (id < 0 || id >= _editor.Count(kind))
            return "None";

        string pad = _editor.HasPad(kind, id) ? ", base pad" : "";
        // The +1 counts the leader, which Places leaves out.
        return $"Formation {id}: {_editor.Places(kind, id).Count + 1} places{pad}";
    }

    /// <summary>
    /// Lays <paramref name="id"/>'s places out in <paramref name="size"/>, the leader included,
    /// scaled so every place fits inside the padding.
    /// </summary>
    private void Diagram(MissionUnitKind kind, int id, Vector2 size)
    {
        IReadOnlyList<FormationPlace> places = _editor.Places(kind, id);
        Vector2 origin = ImGui.GetCursorScreenPos();
        ImGui.Dummy(size);
        if (places.Count == 0)
            return;

        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(origin, origin + size, ImGui.GetColorU32(ImGuiCol.FrameBg));
        draw.AddRect(origin, origin + size, ImGui.GetColorU32(ImGuiCol.Border));

        // The padding is a marker's diameter plus two digit widths, so the edge markers and their
        // labels stay inside the box.
        float markerRadius = ImGui.GetFontSize() * 0.35f, padding = markerRadius * 2 + ImGui.CalcTextSize("8").X * 2;

        // 0 is included in both ranges so the leader at the origin always fits.
        int minX = Math.Min(0, places.Min(place => place.X)), maxX = Math.Max(0, places.Max(place => place.X));
        int minY = Math.Min(0, places.Min(place => place.Y)), maxY = Math.Max(0, places.Max(place => place.Y));
        // A zero span gives MaxValue, so the other axis sets the scale. Every offset on that axis
        // equals its mid, so it multiplies to 0. For example, a 200×150 box with padding 20 and X
        // from -50 to 50 gives 160 / 100 = 1.6. Y from 0 to 60 gives 110 / 60 ≈ 1.83, so the scale
        // is 1.6.
        float reach = maxX > minX ? (size.X - padding * 2) / (maxX - minX) : float.MaxValue;
        float tall = maxY > minY ? (size.Y - padding * 2) / (maxY - minY) : float.MaxValue;
        float scale = MathF.Min(reach, tall);
        Vector2 centre = origin + size / 2;
        float midX = (minX + maxX) / 2f;
        float midY = (minY + maxY) / 2f;
        // Y is negated because screen y grows downward and the formation's front is drawn up.
        Vector2 At(int x, int y)
            => centre + new Vector2((x - midX) * scale, -(y - midY) * scale);

        uint ink = ImGui.GetColorU32(ImGuiCol.Text), leader = ImGui.GetColorU32(ImGuiCol.CheckMark);

        // The leader is drawn facing straight ahead, turn 0.
        Facing(draw, At(0, 0), 0, markerRadius, leader);
        draw.AddCircleFilled(At(0, 0), markerRadius, leader);

        for (int i = 0; i < places.Count; i++)
        {
            Vector2 point = At(places[i].X, places[i].Y);
            Facing(draw, point, places[i].Turn, markerRadius, ink);
            draw.AddCircle(point, markerRadius, ink, 0, 1.5f);
            // Labels start at 2 because the leader is place 1.
            draw.AddText(point + new Vector2(markerRadius + 1, -markerRadius * 2.2f), ink, (i + 2).ToString());
        }
    }

    /// <summary>A stroke pointing the way <paramref name="turn"/> faces.</summary>
    private static void Facing(ImDrawListPtr draw, Vector2 at, short turn, float radius, uint color)
    {
        // A full turn is 65536 steps, so a short covers the whole circle. For example, 16384 is a
        // quarter turn.
        float radians = turn * (2f * MathF.PI / 65536f);
        // Turn 0 points up the screen. Positive turns go counter-clockwise, so 16384 points left.
        Vector2 ahead = new(-MathF.Sin(radians), -MathF.Cos(radians));
        draw.AddLine(at, at + ahead * radius * 2.6f, color, 1.5f);
    }
}
