namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>An objective: its mission record's words after its condition, as the load left them.</summary>
public class ScriptObjective
{
    public short[] Words { get; set; } = [];
}
