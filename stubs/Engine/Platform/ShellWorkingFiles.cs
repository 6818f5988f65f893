// Stands in for the engine's ShellWorkingFiles (real work): where the game keeps its working files in the install.
using DorbeVia.Core.Io;
namespace Brirator.Engine.Platform;

public static class ShellWorkingFiles
{
    /// <summary>The install's DATA folder, which holds the game's hand-off and preferences.</summary>
    public static string DataDirectory(string installRoot) => CaseInsensitivePath.Combine(installRoot, "DATA");
}
