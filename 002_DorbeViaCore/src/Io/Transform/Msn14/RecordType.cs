namespace DorbeVia.Core.Io.Transform.Msn14;

/// <summary>The condition types a presence rule is built from.</summary>
public static class RecordType
{
    public const short Comparison = 0;
    public const short DrawsBetweenTwoNumbers = 1;
    public const short ProbabilityRange = 2;
}
