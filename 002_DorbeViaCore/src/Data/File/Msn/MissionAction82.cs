namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A trigger (row 10): 41 words, the area slots from word 5, the counter pairs from word 14.</summary>
public class MissionAction82 : MapObject
{
    public short ConditionRef { get; set; }
    public short Unk04 { get; set; }
    public short Type { get; set; }
    public short Verb { get; set; }
    public short[] AreaRefs { get; set; } = new short[8];
    /// <summary>Word 13, the number of filled counter pairs.</summary>
    public short Unk1A { get; set; }
    /// <summary>Ten pairs, counter then operator.</summary>
    public short[] CounterPairs { get; set; } = new short[20];
    public short[] TextRefs { get; set; } = new short[5];
    public short MessageId { get; set; }
    public short TargetRef { get; set; }
}
