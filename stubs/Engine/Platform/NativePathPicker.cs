// Stands in for the OS's file and folder dialog (plain stand-in): there is none here, so the typed path fields serve.
namespace Brirator.Engine.Platform;

public static class NativePathPicker
{
    public static bool IsAvailable => false;

    /// <summary>The path picked, or null when nothing was: always null here.</summary>
    public static Task<string?> PickAsync(string title, string start, nint owner, FileFilter? filter = null) =>
        Task.FromResult<string?>(null);

    public sealed record FileFilter(string Name, string[] Extensions);
}
