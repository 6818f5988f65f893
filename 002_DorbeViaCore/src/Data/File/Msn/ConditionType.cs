namespace DorbeVia.Core.Data.File.Msn;

/// <summary>The condition types a random table is built from.</summary>
public static class ConditionType
{
    public const short RandomRange = 2;
    public const short RandomTable = 3;
}
