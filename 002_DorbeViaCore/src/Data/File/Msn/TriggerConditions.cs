namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A condition record's types and a flag test's operators.</summary>
public static class TriggerConditions
{
    public const short FlagTest = 0;
    public const short Draw = 1;
    public const short Range = 2;
    public const short RandomTable = 3;

    public const short EqualTo = 0x119;
    public const short NotEqualTo = 0x11A;
    public const short LessThan = 0x11B;
    public const short LessThanOrEqual = 0x11C;
    public const short GreaterThan = 0x11D;
    public const short GreaterThanOrEqual = 0x11E;
}

/// <summary>The reference that names no condition.</summary>
public static class TriggerReferences
{
    public const short None = -1;
}
