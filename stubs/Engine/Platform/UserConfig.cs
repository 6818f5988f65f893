// Stands in for the engine's UserConfig (real work): the user's own settings files, outside the install.
namespace Brirator.Engine.Platform;

public static class UserConfig
{
    /// <summary>The file's path in the user's configuration folder for Brirator.</summary>
    public static string PathOf(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Brirator", name);

    /// <summary>Writes the text, making the folder when there is none.</summary>
    public static void Write(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
    }
}
