namespace DorbeVia.Core.Data.File.Msn;

using System.IO;

/// <summary>The movie choice list at <c>0x71DE</c>: 8 bytes per record.</summary>
public class MovieChoice8 : MapObject
{
    /// <summary>Word <c>1</c> holds the condition reference, or <c>-1</c> for always.</summary>
    public const int ConditionRefWord = 1;

    /// <summary>Word <c>3</c> holds the choice's value, the war footage movie it selects.</summary>
    public const int ValueWord = 3;

    /// <summary>
    /// Property order follows the words given by the constants: condition at word 1, value at word
    /// 3.
    /// </summary>
    public short ConditionRef { get; set; }

    public short CompoundConditionPartner { get; set; }

    public short Value { get; set; }
}
