using Brirator.Engine.World;
using ImGuiNET;

namespace Brirator.Engine.Editor;

/// <summary>
/// The team a group plays for: its records' Side, set once for the group and shared by its
/// members.
/// </summary>
internal sealed class TeamField(MissionIndex index, SideChanger sides)
{
    private readonly MissionIndex _index = index;
    private readonly SideChanger _sides = sides;

    /// <summary>The field for a group records its team by.</summary>
    public void Draw(short guid, bool ofMember)
    {
        if (_index.Group(guid) is not { } record) return;

        var why = _sides.WhyFixed(guid);

        ImGui.BeginGroup();
        ImGui.AlignTextToFramePadding();
        ImGui.Text("Team:");
        // Members cannot pick a team because their group controls it. The buttons are also
        // disabled when the side cannot change.
        ImGui.BeginDisabled(ofMember || why is not null);

        foreach (var team in Enum.GetValues<MissionSide>())
        {
            ImGui.SameLine();
            // The "##team" suffix is not shown; the visible label is the team name alone.
            if (ImGui.RadioButton(team + "##team", record.Side == team))
                _sides.Set(guid, team);
        }

        ImGui.EndDisabled();
        ImGui.EndGroup();

        // Members get a tooltip, and a reason is shown only for groups that are not squads. The
        // member-count note appears only when more than one member would change.
        if (ofMember)
            EditorText.Tooltip(
                "Team controlled by group.");
        else if (why is not null && !record.IsSquad)
            EditorText.Reason(why, "");
        else if (why is null && record.Members.Count > 1)
            EditorText.Note(
                $"All {record.Members.Count} members change with it.");
    }
}
