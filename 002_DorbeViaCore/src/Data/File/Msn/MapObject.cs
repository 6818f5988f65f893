/*
 * Base for map objects, each with a GUID at word 0.
 */
namespace DorbeVia.Core.Data.File.Msn;

public abstract class MapObject
{
    public const int GUIDWord = 0;
	
	public short GUID { get; set; }
}
