/*
 * Holds a flat array of strings, null until assigned.
 */
namespace DorbeVia.Core.Data.File;

public class StringBinaryFile
{
    public string[] Values { get; set; }
}
