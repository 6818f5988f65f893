/*
 * Gathers a player's saved state: inventory, build queue, a 76-short career block, squad and pilot
 * records, salvage, herc bay and chassis tables, and a raw campaign tail. Named properties read
 * and write fixed positions in those arrays, and campaign flags and GameState are decoded from the
 * tail on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorbeVia.Core.Data.File.Sav;

public class PlayerSave
{
    public const int CampaignFlagCount = 1000;

    public Data.Struct.Vshell.Sav.Inventory Inventory { get; set; }
    public Data.Struct.WeaponLUT[] BuildQueue { get; set; } = new Data.Struct.WeaponLUT[5];
    public short BuildQueueFreeSlots { get; set; }
    /// <summary>
    /// Tiled as stage (0), mission (1), objectives count at 2 with items 3–12, briefing count at 13
    /// with items 14–43, intelligence count at 44 with items 45–74, and movie (75).
    /// </summary>
    public short[] CareerBlock { get; set; } = new short[76];

    public short CampaignStage { get => CareerBlock[0]; set => CareerBlock[0] = value; }

    public short MissionInStage { get => CareerBlock[1]; set => CareerBlock[1] = value; }

    /// <summary>
    /// Items holds all ten slots after the count whatever Count says, and is a copy, so editing it
    /// leaves CareerBlock unchanged.
    /// </summary>
    public (short Count, short[] Items) CareerObjectives => CareerArray(2, 10);

    public (short Count, short[] Items) CareerBriefing => CareerArray(13, 30);

    public (short Count, short[] Items) CareerIntelligence => CareerArray(44, 30);

    public short BriefingMovie { get => CareerBlock[75]; set => CareerBlock[75] = value; }

    public short[] SquadTailAndPlayerHead { get; set; } =
        new short[8];

    public Data.Struct.Vshell.Sav.PilotEntry[] Squadmates { get; set; }
    public Data.Struct.Vshell.Sav.PilotEntry PlayerPilot { get; set; }

    public short SquadMemberIndex(int member) => SquadTailAndPlayerHead[member];

    public short SquadPositionsInPlay { get => SquadTailAndPlayerHead[6]; set => SquadTailAndPlayerHead[6] = value; }

    public short MachinesOnStrength { get => SquadTailAndPlayerHead[7]; set => SquadTailAndPlayerHead[7] = value; }

    public int SalvageTotal { get; set; }

    public Dictionary<short, Data.Struct.Vshell.Sav.HercBayEntry> HercBay { get; set; } = new();

    public Dictionary<Data.Struct.Herc.HercLUT, short> ChassisAvailability
    {
        get;
        set;
    } = new();

    /// <summary>Campaign flags and game state — 2002 bytes when complete.</summary>
    public byte[] CampaignStateTail { get; set; }

    /// <summary>
    /// Needs 2 bytes per flag plus 2 for GameState, so 2 + 1000 × 2 = 2002; a null tail also fails
    /// the pattern.
    /// </summary>
    public bool HasCampaignState => CampaignStateTail is { Length: >= 2 + CampaignFlagCount * 2 };

    /// <summary>
    /// Flag i is read from bytes 2i and 2i+1 in the machine's byte order, so flag 999 uses bytes
    /// 1998–1999, just below GameState at 2000.
    /// </summary>
    public short GetCampaignFlag(int index) => BitConverter.ToInt16(RequireTail(), index * 2);

    public void SetCampaignFlag(int index, short value)
        => BitConverter.GetBytes(value).CopyTo(RequireTail(), index * 2);

    public short GameState
    {
        get => BitConverter.ToInt16(RequireTail(), CampaignFlagCount * 2);
        set => BitConverter.GetBytes(value).CopyTo(RequireTail(), CampaignFlagCount * 2);
    }

    /// <summary>
    /// Shared by every tail accessor, so a short or null tail fails here with one message.
    /// </summary>
    private byte[] RequireTail()
    {
        if (!HasCampaignState)
            throw new InvalidOperationException(
                "This save's tail is too short to hold the campaign flags.");
        return CampaignStateTail;
    }

    /// <summary>Count-prefixed table in the career block: the count at
    /// <paramref name="countIndex"/>, followed by <paramref name="length"/> entries.</summary>
    private (short Count, short[] Items) CareerArray(int countIndex, int length)
        => (CareerBlock[countIndex], CareerBlock.Skip(countIndex + 1).Take(length).ToArray());
}
