/*
 * Maps a type index to its name, giving null outside the array's range.
 */
namespace DorbeVia.Core.Data.File;

public class NameList
{
    public string this[int typeIndex] => typeIndex >= 0 && typeIndex < Names.Length ? Names[typeIndex] : null;

    public string[] Names { get; set; } = [];
}
