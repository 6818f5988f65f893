namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>An action timer: its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptActionTimer
{
    public short[] Words { get; set; } = [];
}
