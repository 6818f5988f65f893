namespace DorbeVia.Core.Data.File.Msn;

/// <summary>A 44-byte action record.</summary>
public class MissionAction44 : MapObject
{
}
