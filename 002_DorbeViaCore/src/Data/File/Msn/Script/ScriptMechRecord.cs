namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>A HERC of the mech roster: its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptMechRecord
{
    public short[] Words { get; set; } = [];
}
