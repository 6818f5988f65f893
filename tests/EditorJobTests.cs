using Brirator.Engine.Editor;

namespace Tests;

public class EditorJobTests
{
    [Fact]
    public void A_new_mission_opens_with_the_players_herc_placed_on_the_zone()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        Assert.Equal("TEST", mission.Name);
        Assert.NotEmpty(mission.Index.Objects);
    }
}
