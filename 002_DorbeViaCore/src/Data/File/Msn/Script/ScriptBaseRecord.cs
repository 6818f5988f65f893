namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>A structure or ground vehicle of the base roster: its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptBaseRecord
{
    public short[] Words { get; set; } = [];
}
