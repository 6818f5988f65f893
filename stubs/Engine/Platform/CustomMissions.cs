// Stands in for the engine's CustomMissions (real work): the missions beside the saved ones, as bundles (.hcm): the
// install's Missions folder, where bundles are exported, and the missions that come with BRIRATOR, the bundles in
// the Missions folder beside the program. A saved mission's about and zone come from the install's MSN folder.
using DorbeVia.Core.Io;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Platform;

public static class CustomMissions
{
    const string MissionsFolder = "Missions";

    /// <summary>The text BRIRATOR's own bundles carry.</summary>
    public static IReadOnlyCollection<string> IncludedText { get; } = [".ENG"];

    static string Included => Path.Combine(AppContext.BaseDirectory, MissionsFolder);

    public static string Folder(string installRoot) => CaseInsensitivePath.Combine(installRoot, MissionsFolder);

    /// <summary>The names of the missions that come with BRIRATOR.</summary>
    public static IEnumerable<string> IncludedNames() => Directory.Exists(Included)
        ? Directory.EnumerateFiles(Included).Where(path => path.EndsWith(MissionBundle.Extension, StringComparison.OrdinalIgnoreCase))
            .Select(path => Path.GetFileNameWithoutExtension(path).ToUpperInvariant()).ToList()
        : [];

    /// <summary>The bundle of a mission that comes with BRIRATOR, or null.</summary>
    public static string? FindIncluded(string name) =>
        Directory.Exists(Included) ? Directory.EnumerateFiles(Included).FirstOrDefault(path =>
            Path.GetFileName(path).Equals(name + MissionBundle.Extension, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>A saved mission's about, else an included one's, else null.</summary>
    public static MissionAbout? About(string installRoot, string name)
    {
        var saved = SavedMissions.PathOf(installRoot, name, MissionAbout.Extension);
        if (File.Exists(saved)) return MissionAbout.Parse(File.ReadAllBytes(saved));
        return SavedMissions.Exists(installRoot, name) ? null : Bundle(name)?.About;
    }

    /// <summary>The mission's own zone: a saved mission's NAME.DAT and NAME.DBA, else an included one's; null for a
    /// mission that plays on an install zone. <paramref name="strays"/> says why zone files there are cannot serve.</summary>
    public static ZoneFiles? Zone(string installRoot, string name, out string? strays)
    {
        strays = null;
        if (!SavedMissions.Exists(installRoot, name)) return Bundle(name)?.Zone;
        string header = SavedMissions.PathOf(installRoot, name, ".DAT"), heightmap = SavedMissions.PathOf(installRoot, name, ".DBA");
        if (!File.Exists(header) && !File.Exists(heightmap)) return null;
        if (File.Exists(header) != File.Exists(heightmap))
        {
            strays = $"{Path.GetFileName(File.Exists(header) ? header : heightmap)} is saved without its {Path.GetFileName(File.Exists(header) ? heightmap : header)}; a zone takes both.";
            return null;
        }
        var zone = ZoneFiles.Read(File.ReadAllBytes(header), File.ReadAllBytes(heightmap), out var failure);
        if (zone is null) strays = $"{name}'s own zone: {failure}";
        return zone;
    }

    static MissionBundle? Bundle(string name) =>
        FindIncluded(name) is { } path ? MissionBundle.Read(path, IncludedText, out _) : null;
}
