using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io;
using Brirator.Engine.Platform;
using Brirator.Engine.Shell;

namespace Brirator.Engine.Editor;

/// <summary>
/// Exports a built mission into a folder: the script, its message text, the player's
/// file when one is given, what the running mission wrote in the handoff folder, and the
/// zone's files. It overwrites what is there and leaves what it does not write.
/// </summary>
internal static class HandoffExport
{
    // Files the running mission writes, copied from the handoff folder where they exist.
    private static readonly string[] Copied = { "player.mec", "mission.var" };

    /// <summary>
    /// Why this folder cannot take a build, or null. The install's own DATA folder is
    /// refused because it holds the game's own handoff, and the editor's scratch folder
    /// is refused because it is not where a mission is exported to.
    /// </summary>
    public static string? WhyNotFolder(string folder, string installRoot, string handoffDirectory)
    {
        // Empty or whitespace-only input is refused before any path call sees it.
        if (folder.Trim().Length == 0)
        {
            return "Type a folder.";
        }
        // A relative path would resolve against the current directory, so only a full path is
        // taken.
        if (!Path.IsPathFullyQualified(folder))
        {
            return "Type a full path, from the drive.";
        }
        if (Same(folder, ShellWorkingFiles.DataDirectory(installRoot)))
        {
            return "That is the install's own DATA folder, which holds the game's handoff. Choose another.";
        }
        return Same(folder, handoffDirectory) ? "That is the editor's own scratch folder. Choose another." : null;
    }

    /// <summary>
    /// Writes the build into <paramref name="folder"/>, creating it, and returns the
    /// paths written. It throws when <see cref="WhyNotFolder"/> refuses the folder, and
    /// copies nothing from the DATA folder.
    /// </summary>
    public static IReadOnlyList<string> Write(
        string folder, string installRoot, string handoffDirectory,
        byte[] script, byte[] missionText, byte[]? playerMec, ZoneFiles? zone)
    {
        // Checked before the folder is created, so a refused folder is neither made nor written
        // to.
        string? refusal = WhyNotFolder(folder, installRoot, handoffDirectory);
        if (refusal is not null)
        {
            throw new ArgumentException(refusal, nameof(folder));
        }
        _ = Directory.CreateDirectory(folder);

        var written = new List<string>();
        void Put(string name, byte[] bytes)
        {
            string path = CaseInsensitivePath.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            written.Add(path);
        }

        Put("script.dat", script);
        Put("mission.str", missionText);
        if (playerMec is not null)
        {
            Put("player.mec", playerMec);
        }

        // What the running mission wrote, except the player's file when one was given.
        foreach (string name in Copied)
        {
            // A given player file was already written above, and each write replaces the file, so
            // copying the handoff one here would overwrite it.
            if (playerMec is not null && name == "player.mec")
            {
                continue;
            }
            string source = CaseInsensitivePath.Combine(handoffDirectory, name);
            if (File.Exists(source))
            {
                Put(name, File.ReadAllBytes(source));
            }
        }

        if (zone is not null)
        {
            written.AddRange(MissionFileLaunch.WriteZone(folder, script, zone));
        }
        return written;
    }

    /// <summary>
    /// Compares full paths with any trailing separator trimmed and case ignored, so "D:\Out\" and
    /// "d:\out" count as one folder, and ".." segments are resolved before comparing.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
