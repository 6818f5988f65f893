namespace DorbeVia.Core.Data.File.Msn.Script;

/// <summary>2 bytes: one 16-bit word.</summary>
public class ScriptHeading
{
    /// <summary>
    /// A signed word, so stored values above 32767 read negative.
    /// </summary>
    public short Degrees { get; set; }
}
