// Stands in for the engine's install paths (real work): a folder of the install, whatever the case of its name on disk.
namespace Brirator.Engine.Platform;

internal static class InstallFolders
{
    /// <summary>The install's folder of that name, matched without regard to case; the name as given when there is none.</summary>
    public static string Of(string installRoot, string name) =>
        (Directory.Exists(installRoot)
            ? Directory.EnumerateDirectories(installRoot).FirstOrDefault(path => Path.GetFileName(path).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null) ?? Path.Combine(installRoot, name);

    /// <summary>A file in a folder, matched without regard to case; the name as given when there is none.</summary>
    public static string File(string folder, string name) =>
        (Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).FirstOrDefault(path => Path.GetFileName(path).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null) ?? Path.Combine(folder, name);
}
