using DorbeVia.Core.Io.Transform.Msn14;

namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A mission file (.MSN): its revision, its 17 record rows in the order MsnRows numbers them, and
/// what follows the last row.
/// </summary>
public class MissionFile
{
    public int Revision { get; set; }

    public MissionCondition14[] Conditions { get; set; } = [];
    public MissionSettingsPatch[] SettingsPatches { get; set; } = [];
    public MovieChoice8[] MovieChoices { get; set; } = [];
    public MissionText144[] Texts { get; set; } = [];
    public byte[] DebriefBytes { get; set; } = [];
    public MapPoint22[] Points { get; set; } = [];
    public Heading10[] Headings { get; set; } = [];
    public WaypointGroup[] WaypointGroups { get; set; } = [];
    public TriggerArea12[] TriggerAreas { get; set; } = [];
    public MissionAction82[] Actions { get; set; } = [];
    public ActionTimer30[] ActionTimers { get; set; } = [];
    public MechRosterEntry144[] Mechs { get; set; } = [];
    public FlyerRosterEntry102[] Flyers { get; set; } = [];
    public BaseRosterEntry62[] Bases { get; set; } = [];
    public MissionOrder22[] Orders { get; set; } = [];
    public MissionGroup164[] Groups { get; set; } = [];
    public MissionObjective58[] Objectives { get; set; } = [];

    /// <summary>The BRIRATOR member after the last objective, or null where the file has none.</summary>
    public MissionExtensions? Extensions { get; set; }

    /// <summary>
    /// The bytes after the last whole objective where the file ends inside one, otherwise null.
    /// </summary>
    public byte[]? TruncatedRow17Tail { get; set; }
}
