// Stands in for the engine's SimStrings (real work): reads a string file of the install's DAT folder. The stand-in's
// string files are text: each line an entry, and a line starting with '#' begins the next group.
using System.Text;
using DorbeVia.Core.Data.File;

namespace Brirator.Engine.Content;

public static class SimStrings
{
    /// <summary>The file's groups, or null when the install has no such file.</summary>
    public static StringFile? Load(GameContent content, string name)
    {
        if (content.Read("dat", name) is not { } bytes) return null;
        List<StringFile.Entry[]> groups = [];
        List<StringFile.Entry>? group = null;
        foreach (var line in Encoding.Latin1.GetString(bytes).Replace("\r", "").Split('\n'))
        {
            if (line.StartsWith('#'))
            {
                if (group is not null) groups.Add([.. group]);
                group = [];
            }
            else if (group is not null && line.Length > 0) group.Add(new StringFile.Entry(line, []));
        }
        if (group is not null) groups.Add([.. group]);
        return new StringFile { Groups = [.. groups] };
    }
}
