using Brirator.Engine.Editor;
using Brirator.Engine.World;

namespace Tests;

/// <summary>Set-ups several property, group and route tests share, made through the Toolbox and Properties editors.</summary>
internal static class EditorMissionSteps
{
    /// <summary>A Cybrid HERC of a chassis in a group of its own, as the Toolbox drops one; its guid.</summary>
    public static short AddHerc(this EditorMission mission, int chassis = 0)
    {
        Assert.Null(mission.Hercs.Add(chassis, MissionSide.Cybrid, 2000, 2000));
        return ((ObjectSelection)mission.Selection.Current!).Guid;
    }

    /// <summary>A structure of type 0 in a group of its own; its guid.</summary>
    public static short AddStructure(this EditorMission mission)
    {
        Assert.Null(mission.Placer.Add(0, MissionSide.Human, 3000, 3000));
        return ((ObjectSelection)mission.Selection.Current!).Guid;
    }

    public static short GroupOf(this EditorMission mission, short member, int row = 12) =>
        mission.Index.Plan.Object(new ObjectKey(row, member))!.Group;

    /// <summary>A new trigger, as "New trigger" makes one; its guid.</summary>
    public static short NewTrigger(this EditorMission mission, short area = -1)
    {
        mission.Actions.RequestCreate(area);
        mission.Actions.RunRequest();
        return ((ActionSelection)mission.Selection.Current!).Guid;
    }
}
