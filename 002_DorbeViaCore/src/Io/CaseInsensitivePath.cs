namespace DorbeVia.Core.Io;

/// <summary>Joins a folder and a file name, taking the name as the folder already spells it, whatever its case.</summary>
public static class CaseInsensitivePath {
    public static string Combine(string folder, string name) {
        var existing = Directory.Exists(folder)
            ? Directory.EnumerateFileSystemEntries(folder)
                .FirstOrDefault(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase))
            : null;
        return existing ?? Path.Combine(folder, name);
    }
}
