// Stands in for the engine's MissionFileLaunch (real work): finds a mission by name (saved in the install, coming
// with BRIRATOR, or in the archives' MSN folder), generates it as a launch does and writes the simulator's hand-off
// beside its script.dat: the zone's files when it has its own, and player.mec when the squad comes from the mission.
using DorbeVia.Core.Io;
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Shell;

public static class MissionFileLaunch
{
    const string Folder = "MSN", Extension = ".MSN", Script = "script.dat", Text = "mission.str", Mec = "player.mec";

    /// <summary>Where the game keeps the program that plays a hand-off.</summary>
    const string Simulator = "DBSIM.EXE";

    /// <summary>The campaign variables a load sets to a random number, and the bound of that number.</summary>
    const int FirstDrawn = 4, Drawn = 3, DrawnBound = 12, Flags = 1000;

    /// <summary>The layout header word that names a practice mission's training number.</summary>
    const int TrainingWord = 4;

    /// <summary>The archives' missions, NAME.MSN.</summary>
    public static IEnumerable<string> List(GameContent shell) =>
        shell.ListFolder(Folder).Where(file => file.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Opens a mission by name into <paramref name="directory"/>: the script.dat path, or null with the failure.</summary>
    public static string? Open(GameContent shellContent, string installRoot, string name, string directory, SimRandom random,
        out MissionDocument? document, out MissionSquad? squad, out string? failure)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var text = "." + shellContent.Language;
        byte[]? msn = null, txt = null;
        var source = PlayerMachineSource.FromList;
        if (SavedMissions.Exists(installRoot, stem))
        {
            msn = File.ReadAllBytes(SavedMissions.MissionPath(installRoot, stem));
            var textPath = SavedMissions.TextPath(installRoot, stem, shellContent.Language);
            txt = File.Exists(textPath) ? File.ReadAllBytes(textPath) : null;
        }
        else if (CustomMissions.FindIncluded(stem) is { } included)
        {
            var bundle = MissionBundle.Read(included, [text], out failure);
            (msn, txt) = (bundle?.Msn, bundle?.Text(text));
            if (bundle is null) return Refused(out document, out squad);
        }
        else if (shellContent.ReadArchived(Folder, stem + Extension) is { } archived)
        {
            (msn, txt) = (archived, shellContent.ReadArchived(Folder, stem + text));
            source = PlayerMachineSource.Custom;
        }
        if (msn is null)
        {
            failure = $"No mission is named {stem}.";
            return Refused(out document, out squad);
        }
        return Hand(msn, txt, CustomMissions.Zone(installRoot, stem, out _), directory, random, source,
            out document, out squad, out failure);
    }

    /// <summary>Opens a mission held in memory, as a new one outside the campaign.</summary>
    public static string? OpenNew(GameContent shellContent, string installRoot, string name, byte[] msn, byte[] text,
        ZoneFiles? zone, string directory, SimRandom random, out MissionDocument? document, out MissionSquad? squad, out string? failure) =>
        Hand(msn, text, zone, directory, random, PlayerMachineSource.FromList, out document, out squad, out failure);

    /// <summary>Writes the hand-off that plays the saved mission in <paramref name="playCache"/>: the simulator's path, or null with the failure.</summary>
    public static string? Write(GameContent shell, string installRoot, string name, string playCache, bool fromGame, out string? failure)
    {
        if (Open(shell, installRoot, name, playCache, fromGame ? new SimRandom() : SimRandom.Lowest(), out var document, out _, out failure) is null)
            return null;
        File.WriteAllBytes(Path.Combine(playCache, Text), document!.MissionText);
        return CaseInsensitivePath.Combine(installRoot, Simulator);
    }

    /// <summary>Empties a hand-off folder of its files.</summary>
    public static void ClearHandoff(string directory)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory)) File.Delete(file);
    }

    /// <summary>Writes a zone's files as the script's zone number names them, ZONEn.DAT and ZONEn.DBA, and gives their paths.</summary>
    public static IEnumerable<string> WriteZone(string folder, byte[] script, ZoneFiles zone)
    {
        var number = BitConverter.ToInt16(script, 2);
        string header = Path.Combine(folder, $"ZONE{number}.DAT"), heightmap = Path.Combine(folder, $"ZONE{number}.DBA");
        File.WriteAllBytes(header, zone.WriteHeader());
        File.WriteAllBytes(heightmap, zone.WriteHeightmap());
        return [header, heightmap];
    }

    static string? Hand(byte[] msn, byte[]? text, ZoneFiles? zone, string directory, SimRandom random, PlayerMachineSource source,
        out MissionDocument? document, out MissionSquad? squad, out string? failure)
    {
        try
        {
            document = MissionDocument.Read(msn, text, Generation(random));
            // An archived mission with a training number is a practice mission, whose HERC the practice screen picks.
            if (source == PlayerMachineSource.Custom && document.LaunchHeader[TrainingWord] != 0) source = PlayerMachineSource.HercType;
            squad = new MissionSquad(source, document);
            Directory.CreateDirectory(directory);
            var script = Path.Combine(directory, Script);
            File.WriteAllBytes(script, document.ScriptBytes);
            if (zone is not null) WriteZone(directory, document.ScriptBytes, zone);
            if (squad.PlayerMec(document.Generator) is { } mec) File.WriteAllBytes(Path.Combine(directory, Mec), mec);
            failure = null;
            return script;
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            failure = error.Message;
            return Refused(out document, out squad);
        }
    }

    /// <summary>What a launch outside the campaign generates with: every campaign variable 0 but the three drawn at
    /// each load, no header word overwritten, and rolls that start from the same seed on every run.</summary>
    static MissionGeneration Generation(SimRandom random)
    {
        var flags = new short[Flags];
        for (var flag = FirstDrawn; flag < FirstDrawn + Drawn; flag++) flags[flag] = (short)random.Next(DrawnBound);
        return new MissionGeneration(flags, new short?[MissionGeneration.HeaderWords], () =>
        {
            var rolls = new SimRandom(random.Seed);
            return bound => rolls.Next(bound);
        });
    }

    static string? Refused(out MissionDocument? document, out MissionSquad? squad)
    {
        document = null;
        squad = null;
        return null;
    }
}
