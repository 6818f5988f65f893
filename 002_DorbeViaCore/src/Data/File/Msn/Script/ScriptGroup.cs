namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>A group: its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptGroup
{
    public short[] Words { get; set; } = [];
}
