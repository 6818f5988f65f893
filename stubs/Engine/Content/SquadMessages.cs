// Stands in for the engine's SquadMessages (real work): the squad command messages a mission can send, read from
// the install's DAT\CMDn.STR for its training number, each group one instruction's spoken lines.
using DorbeVia.Core.Data.File;

namespace Brirator.Engine.Content;

public sealed class SquadMessages
{
    readonly StringFile _file;

    SquadMessages(StringFile file) => _file = file;

    /// <summary>The instructions the file carries lines for.</summary>
    public IReadOnlyList<int> Ids => [.. Enumerable.Range(0, _file.GroupCount).Where(id => _file.Group(id).Count > 0)];

    public static string CommandResourceName(int training) => $"CMD{training}.STR";

    /// <summary>An instruction's lines, none when the file has no such instruction.</summary>
    public IReadOnlyList<StringFile.Entry> Instruction(int id) => _file.Group(id);

    /// <summary>Null when the install has no messages file for that training number.</summary>
    public static SquadMessages? LoadCommand(GameContent content, int training) =>
        SimStrings.Load(content, CommandResourceName(training)) is { } file ? new SquadMessages(file) : null;
}
