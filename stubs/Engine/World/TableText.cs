// Stands in for the engine's table reading: real work, the stand-in tables are text in the install's DAT folder.
using System.Text;
using Brirator.Engine.Content;

namespace Brirator.Engine.World;

/// <summary>The lines of a table in the install's DAT folder, one row a line; numbers split by spaces or commas.</summary>
internal static class TableText
{
    public static string[] Lines(GameContent content, string name)
    {
        var bytes = content.Read("dat", name) ?? throw new FileNotFoundException($"The install has no DAT\\{name}.", name);
        var lines = Encoding.ASCII.GetString(bytes).Replace("\r", "").Split('\n').Select(line => line.Trim()).ToList();
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return [.. lines];
    }

    public static int[] Numbers(string text)
    {
        try
        {
            return [.. text.Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)];
        }
        catch (FormatException)
        {
            throw new InvalidDataException($"Not a row of numbers: {text}");
        }
    }
}
