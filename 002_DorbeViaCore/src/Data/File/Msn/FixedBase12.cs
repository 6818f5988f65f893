namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A 12-byte fixed base record.</summary>
public class FixedBase12 : MapObject
{
}
