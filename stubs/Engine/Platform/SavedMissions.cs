// Stands in for the engine's SavedMissions (real work): the missions saved into the install's MSN folder, each as
// NAME.MSN with its text NAME.<language>, its about NAME.ABT and its own zone NAME.DAT and NAME.DBA, which the game
// loads instead of an archived mission of that name.
using DorbeVia.Core.Io;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;

namespace Brirator.Engine.Platform;

public static class SavedMissions
{
    const string Folder = "MSN", Extension = ".MSN";
    const int LongestName = 8;

    static string FolderOf(string installRoot) => CaseInsensitivePath.Combine(installRoot, Folder);

    /// <summary>The saved missions' file names, NAME.MSN.</summary>
    public static IEnumerable<string> List(string installRoot) => Directory.Exists(FolderOf(installRoot))
        ? Directory.EnumerateFiles(FolderOf(installRoot)).Select(path => Path.GetFileName(path))
            .Where(file => file.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)).ToList()
        : [];

    public static bool Exists(string installRoot, string name) => File.Exists(MissionPath(installRoot, name));

    public static string MissionPath(string installRoot, string name) => PathOf(installRoot, name, Extension);

    public static string TextPath(string installRoot, string name, string language) => PathOf(installRoot, name, "." + language);

    /// <summary>A file saved beside the mission, NAME plus the extension, in the install's MSN folder.</summary>
    public static string PathOf(string installRoot, string name, string extension) =>
        CaseInsensitivePath.Combine(FolderOf(installRoot), name + extension);

    /// <summary>Why a mission cannot be saved under the name, or null: the game takes file names of up to eight
    /// letters, digits or underscores.</summary>
    public static string? WhyNotName(string name) =>
        name.Length == 0 ? "Type a name."
        : name.Length > LongestName || !name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
            ? $"A mission's name is up to {LongestName} letters, digits or underscores, as the game names its files; {name} is not."
            : null;

    /// <summary>Writes the mission and what goes with it, keeping a mission already saved under the name as
    /// NAME.MSN.bak; a mission without text, a blank about or no zone of its own removes one saved before. Gives the paths written.</summary>
    public static IReadOnlyList<string> Write(string installRoot, string name, string language, byte[] msn, byte[]? txt,
        MissionAbout about, ZoneFiles? ownZone)
    {
        Directory.CreateDirectory(FolderOf(installRoot));
        List<string> written = [];
        void Put(string path, byte[]? bytes)
        {
            if (bytes is null) File.Delete(path);
            else { File.WriteAllBytes(path, bytes); written.Add(path); }
        }

        var mission = MissionPath(installRoot, name);
        if (File.Exists(mission)) File.Copy(mission, mission + ".bak", overwrite: true);
        Put(mission, msn);
        Put(TextPath(installRoot, name, language), txt);
        Put(PathOf(installRoot, name, MissionAbout.Extension), about.IsBlank ? null : about.Write());
        Put(PathOf(installRoot, name, ".DAT"), ownZone?.WriteHeader());
        Put(PathOf(installRoot, name, ".DBA"), ownZone?.WriteHeightmap());
        return written;
    }
}
