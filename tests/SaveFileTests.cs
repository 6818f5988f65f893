/*
 * Checks PlayerSave's campaign flag layout, two bytes per flag from the start of the tail, so flag
 * 7 sits at bytes 14 and 15, with GameState after the flags. A 2000-byte tail is refused with an
 * InvalidOperationException.
 */
using DorbeVia.Core.Data.File.Sav;

namespace Tests;

public class SaveFileTests
{
    [Fact]
    public void Campaign_flags_sit_two_bytes_apart_before_the_game_state_and_a_short_tail_is_refused()
    {
        var save = new PlayerSave { CampaignStateTail = new byte[2 + PlayerSave.CampaignFlagCount * 2] };
        save.SetCampaignFlag(7, 300);
        save.GameState = 2;
        Assert.Equal(BitConverter.GetBytes((short)300), save.CampaignStateTail[14..16]);
        Assert.Equal((300, 2), (save.GetCampaignFlag(7), save.GameState));
        var error = Assert.Throws<InvalidOperationException>(() => new PlayerSave { CampaignStateTail = new byte[2000] }.GetCampaignFlag(0));
        Assert.Equal("This save's tail is too short to hold the campaign flags.", error.Message);
    }
}
