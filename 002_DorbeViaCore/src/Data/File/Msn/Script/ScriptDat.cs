using System;

namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>
/// A mission's script.dat: a 20-byte header of words, then the points, headings, waypoint groups, trigger areas,
/// actions, action timers, the mech, flyer and base rosters, orders, groups, objectives and objective text references.
/// </summary>
public class ScriptDat
{
    /// <summary>Bytes before the first section.</summary>
    public const int HeaderSize = 20;

    /// <summary>
    /// Offsets are in bytes, and each property is one 16-bit word.
    /// </summary>
    public short TheaterIndex
    {
        get => ReadHeader(0);
        set => WriteHeader(0, value);
    }

    public short ZoneIndex
    {
        get => ReadHeader(2);
        set => WriteHeader(2, value);
    }

    /// <summary>
    /// Bytes 4 and 16 have no property; they are kept only in HeaderBytes.
    /// </summary>
    public short SquadTargetHandling
    {
        get => ReadHeader(6);
        set => WriteHeader(6, value);
    }

    public short TrainingMissionNumber
    {
        get => ReadHeader(8);
        set => WriteHeader(8, value);
    }

    public short UnlimitedAmmunition
    {
        get => ReadHeader(10);
        set => WriteHeader(10, value);
    }

    public short PlayerInvulnerable
    {
        get => ReadHeader(12);
        set => WriteHeader(12, value);
    }

    public short Difficulty
    {
        get => ReadHeader(14);
        set => WriteHeader(14, value);
    }

    public short TheaterVariant
    {
        get => ReadHeader(18);
        set => WriteHeader(18, value);
    }

    /// <summary>
    /// A header too short for the field reads as 0, while a write to it throws.
    /// </summary>
    private short ReadHeader(int offset) =>
        HeaderBytes.Length < offset + sizeof(short) ? (short)0 : BitConverter.ToInt16(HeaderBytes, offset);

    private void WriteHeader(int offset, short value)
    {
        if (HeaderBytes.Length < offset + sizeof(short))
        {
            throw new InvalidOperationException("This script.dat's header is too short to hold that field.");
        }

        // BitConverter writes in the machine's byte order.
        BitConverter.GetBytes(value).CopyTo(HeaderBytes, offset);
    }

    /// <summary>The header, kept verbatim; the properties above read and write its words.</summary>
    public byte[] HeaderBytes { get; set; } = new byte[HeaderSize];

    /// <summary>
    /// The arrays are declared in the order the summary gives the sections.
    /// </summary>
    public ScriptCoordinate[] Coordinates { get; set; } = [];

    public ScriptHeading[] Headings { get; set; } = [];

    public ScriptWaypointGroup[] WaypointGroups { get; set; } = [];

    public ScriptTriggerArea[] TriggerAreas { get; set; } = [];

    public ScriptAction[] Actions { get; set; } = [];

    public ScriptActionTimer[] ActionTimers { get; set; } = [];

    public ScriptMechRecord[] Mechs { get; set; } = [];

    public ScriptFlyerRecord[] Flyers { get; set; } = [];

    public ScriptBaseRecord[] Bases { get; set; } = [];

    public ScriptOrder[] Orders { get; set; } = [];

    public ScriptGroup[] Groups { get; set; } = [];

    public ScriptObjective[] Objectives { get; set; } = [];

    public short[] ObjectiveTextRefs { get; set; } = [];
}
