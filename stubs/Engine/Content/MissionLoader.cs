// Stands in for the engine's MissionLoader (real work): takes a mission's script as the simulator loads it from the
// hand-off folder, with the zone it plays on: the zone's files beside the script when the mission has its own,
// else the install's.
using DorbeVia.Core.Io;
using Brirator.Engine.Shell;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn.Script;

namespace Brirator.Engine.Content;

/// <summary>A mission as loaded: its script, the folder it was loaded from, and its zone's files.</summary>
public sealed record LoadedMission(ScriptDat Script, string Directory, ZoneFiles Zone);

public static class MissionLoader
{
    /// <summary>Throws <see cref="MissingHandoffFileException"/> when the zone's files are missing and
    /// <see cref="InvalidDataException"/> when they do not read.</summary>
    public static LoadedMission Load(GameContent content, ScriptDat script, string scriptPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(scriptPath))!;
        string header = $"ZONE{script.ZoneIndex}.DAT", heightmap = $"ZONE{script.ZoneIndex}.DBA";
        string besideHeader = CaseInsensitivePath.Combine(directory, header), besideHeightmap = CaseInsensitivePath.Combine(directory, heightmap);
        var (dat, dba) = File.Exists(besideHeader) && File.Exists(besideHeightmap)
            ? (File.ReadAllBytes(besideHeader), File.ReadAllBytes(besideHeightmap))
            : (content.Read("dat", header), content.Read("dba", heightmap));
        if (dat is null || dba is null)
            throw new MissingHandoffFileException($"Neither the hand-off folder nor the install has zone {script.ZoneIndex}'s {header} and {heightmap}.");
        var zone = ZoneFiles.Read(dat, dba, out var failure) ?? throw new InvalidDataException($"Zone {script.ZoneIndex}: {failure}");
        return new(script, directory, zone);
    }
}
