/*
 * Lists the mission files held in the game's archives and parses each into a MissionFile, cached
 * after the first read. Read gets the game content through the supplied function, takes the names
 * from MissionFileLaunch.List, reads each name's MSN entry, and keeps only those that both exist
 * and parse, named by upper-cased file name without extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;
using Brirator.Engine.Content;
using Brirator.Engine.Shell;

namespace Brirator.Engine.Editor;

// The missions held in the game's archives, read once on first ask and kept.
internal sealed class ArchivedMissions
{
    private readonly Func<GameContent> _shell;
    private IReadOnlyList<ArchivedMission>? _all;

    public ArchivedMissions(Func<GameContent> shell)
    {
        _shell = shell;
    }

    /// <summary>
    /// Read runs only on the first access; later calls return the same list.
    /// </summary>
    public IReadOnlyList<ArchivedMission> All => _all ??= Read();

    private List<ArchivedMission> Read()
    {
        GameContent shell = _shell();
        MissionFileTransformer transformer = new MissionFileTransformer();

        return MissionFileLaunch.List(shell)
            .Select(name =>
            {
                byte[]? bytes = shell.ReadArchived("MSN", name);

                // A missing entry or a failed parse yields null, which OfType drops; for example
                // "intro.msn" is kept as INTRO.
                return bytes is null || ((ByteTransformer<MissionFile>)transformer).Parse(bytes) is not { } mission
                    ? null
                    : new ArchivedMission(Path.GetFileNameWithoutExtension(name).ToUpperInvariant(), mission);
            })
            .OfType<ArchivedMission>()
            .ToList();
    }
}

internal sealed record ArchivedMission(string Name, MissionFile Mission);
