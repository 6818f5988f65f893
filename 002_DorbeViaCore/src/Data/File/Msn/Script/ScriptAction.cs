namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>An action (trigger): its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptAction
{
    public short[] Words { get; set; } = [];
}
