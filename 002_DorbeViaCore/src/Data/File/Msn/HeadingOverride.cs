namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A point's heading override for one condition.</summary>
public sealed record HeadingOverride(short Condition, short? Degrees);
