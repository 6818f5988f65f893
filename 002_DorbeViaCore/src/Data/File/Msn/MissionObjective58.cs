namespace DorbeVia.Core.Data.File.Msn;

/// <summary>An objective (row 17): 29 words with no GUID, the condition at word 0, ten pairs from word 9.</summary>
public class MissionObjective58
{
    public short ConditionRef { get; set; }
    public short Required { get; set; }
    public short ConditionCode { get; set; }
    public short SubjectKind { get; set; }
    public short SubjectRef { get; set; }
    public short PointRef { get; set; }
    public short RouteRef { get; set; }
    public short TextRef { get; set; }
    public short PairCount { get; set; }
    public CounterPair[] Pairs { get; set; } = [];
}
