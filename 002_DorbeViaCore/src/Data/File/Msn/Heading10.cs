namespace DorbeVia.Core.Data.File.Msn;

/// <summary>
/// A heading record: its condition, random table key and degrees words.
/// </summary>
public class Heading10 : MapObject
{
    /// <summary>
    /// Word indices into the record; Unk06 has no constant here.
    /// </summary>
    public const int
        ConditionRefWord = 1,
        RandomTableKeyWord = 2,
        DegreesWord = 4;

    public short ConditionRef { get; set; }

    public short RandomTableKey { get; set; }

    public short Unk06 { get; set; }

    public short Degrees { get; set; }
}
