// Stands in for the engine's MissionSquad (real work): the player's squad as a launch takes it, and the player.mec
// the simulator builds the squad's HERCs from when the mission, not the campaign, gives them.
using System.Buffers.Binary;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace Brirator.Engine.Shell;

public sealed class MissionSquad
{
    /// <summary>The condition arrays of a player.mec entry: external, internal, hardpoints.</summary>
    static readonly int[] Conditions = [26, 20, 20];

    /// <summary>The mission file row whose records take script.dat's first block.</summary>
    const int FirstScriptRow = 6;

    readonly MissionDocument _document;

    internal MissionSquad(PlayerMachineSource playerMachine, MissionDocument document)
    {
        PlayerMachine = playerMachine;
        _document = document;
    }

    public PlayerMachineSource PlayerMachine { get; }

    /// <summary>The chassis the practice screen offers first, which a practice launch gives the player.</summary>
    public int HercTypeChassis => 0;

    /// <summary>A practice launch drops the last squadmate listed.</summary>
    public bool LeavesLastSquadmate => PlayerMachine == PlayerMachineSource.HercType;

    /// <summary>The squad's HERCs as player.mec, the player's first: null when the campaign gives them. Little-endian
    /// shorts: the player's entry, the entry count, then each entry's pilot, skill, chassis, mount count, a spare word,
    /// its weapons and guidance kinds, and its 26, 20 and 20 condition bytes; last the weapon flags' length, 0.</summary>
    public byte[]? PlayerMec(MissionGenerator generator)
    {
        if (PlayerMachine is PlayerMachineSource.Campaign or PlayerMachineSource.Career) return null;
        // Each squad HERC as this load left it: the script.dat slot its record took, read back as a mech record.
        var layout = _document.Layout;
        var mechs = _document.Mission.Mechs ?? [];
        var slots = generator.Provenance.Slots(MsnRecordId.Mechs - FirstScriptRow + 1).ToList();
        var script = new ScriptDatTransformer().Parse(generator.WriteScriptDat());
        var codec = new MissionFileTransformer();
        var members = Enumerable.Range(0, SquadRoster.Positions(layout))
            .Select(position => Array.FindIndex(mechs, mech => mech.GUID == SquadRoster.Member(layout, position)))
            .Select(index => slots.FindIndex(slot => slot.Created == new MsnRecordId(MsnRecordId.Mechs, index)))
            .Where(slot => slot >= 0)
            .Select(slot => (MechRosterEntry144)codec.Record(MsnRecordId.Mechs, [0, 0, 0, .. script.Mechs[slot].Words]))
            .ToList();
        using var bytes = new MemoryStream();
        void Put(short value)
        {
            Span<byte> word = stackalloc byte[2];
            BinaryPrimitives.WriteInt16LittleEndian(word, value);
            bytes.Write(word);
        }
        Put(0);
        Put((short)members.Count);
        for (var pilot = 0; pilot < members.Count; pilot++)
        {
            var mech = members[pilot];
            foreach (var word in (short[])[(short)pilot, 0, mech.TypeIndex, (short)mech.WeaponRefs.Length, 0, .. mech.WeaponRefs, .. mech.WeaponSecondary])
                Put(word);
            foreach (var size in Conditions) bytes.Write(Enumerable.Repeat((byte)mech.StartingCondition, size).ToArray());
        }
        Put(0);
        return bytes.ToArray();
    }
}
