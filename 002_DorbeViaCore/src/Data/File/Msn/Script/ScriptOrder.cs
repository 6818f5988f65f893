namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>An order: its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptOrder
{
    public short[] Words { get; set; } = [];
}
