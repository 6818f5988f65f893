/*
 * Map point with a condition, random-table key, flag and three-axis position; each Word constant
 * gives its field's word index.
 */
namespace DorbeVia.Core.Data.File.Msn;

public class MapPoint22 : MapObject
{
	public const int ConditionRefWord    = 1;
	public const int RandomTableKeyWord  = 2;
	public const int SumFlagWord         = 4;
	/// <summary>
	/// Each coordinate is an int spanning two words, hence the steps of two.
	/// </summary>
	public const int XWord               = 5;
	public const int YWord               = 7;
	public const int ZWord               = 9;
	
	public short ConditionRef { get; set; }
	public short RandomTableKey { get; set; }
	public short Unk06 { get; set; }
	public short SumFlag { get; set; }
	public int X { get; set; }
	public int Y { get; set; }
	public int Z { get; set; }
}
