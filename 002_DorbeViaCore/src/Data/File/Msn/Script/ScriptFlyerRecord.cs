namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>A flyer of the flyer roster: its mission record's words from word 3 on, as the load left them.</summary>
public class ScriptFlyerRecord
{
    public short[] Words { get; set; } = [];
}
