// Stands in for the engine's GameContent (real work): the game's archives, here loose files <root>/<folder>/<name>,
// folder and name matched without regard to case.
namespace Brirator.Engine.Content;

public sealed class GameContent(string root, string language = "ENG")
{
    /// <summary>The extension of the install's mission text files, such as ENG.</summary>
    public string Language { get; } = language;

    /// <summary>The file's bytes, or null when the archives hold no such file.</summary>
    public byte[]? Read(string folder, string name) =>
        Find(folder, name) is { } path ? File.ReadAllBytes(path) : null;

    /// <summary>The file as the archives hold it; loose files are the archives here.</summary>
    public byte[]? ReadArchived(string folder, string name) => Read(folder, name);

    public bool Contains(string folder, string name) => Find(folder, name) is not null;

    /// <summary>The names of the files in a folder, none when there is no such folder.</summary>
    public IEnumerable<string> ListFolder(string folder) =>
        Folder(folder) is { } path ? Directory.EnumerateFiles(path).Select(file => Path.GetFileName(file)).Order(StringComparer.OrdinalIgnoreCase).ToList() : [];

    string? Folder(string folder) => Directory.Exists(root)
        ? Directory.EnumerateDirectories(root).FirstOrDefault(path => Path.GetFileName(path).Equals(folder, StringComparison.OrdinalIgnoreCase))
        : null;

    string? Find(string folder, string name) => Folder(folder) is { } path
        ? Directory.EnumerateFiles(path).FirstOrDefault(file => Path.GetFileName(file).Equals(name, StringComparison.OrdinalIgnoreCase))
        : null;
}
