/*
 * Starts the game for a mission that exists and one that doesn't; Start succeeds for both. It
 * polls TakeExit every 20 ms until an exit code arrives, expects 0 only for the mission that
 * plays, and expects nothing to be running afterwards.
 */
using Brirator.Engine.Editor;

namespace Tests;

public class PlayInGameTests
{
    [Theory]
    [InlineData("SAMPLE", true)]
    [InlineData("NOPE", false)]
    public void The_game_beside_the_editor_plays_the_mission_and_hands_back_its_exit_code(string mission, bool plays)
    {
        using var fixture = new EditorFixture();
        var play = new PlayInGame();

        Assert.True(play.Start(fixture.Install, mission, out var failure), failure);
        Assert.Equal(mission, play.Mission);
        int? exit;
        while ((exit = play.TakeExit()) is null) Thread.Sleep(20);

        Assert.Equal(plays, exit == 0);
        Assert.False(play.Running);
    }
}
