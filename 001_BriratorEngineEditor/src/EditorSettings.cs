using System.Text.Json;
using System.Text.Json.Serialization;
using Brirator.Engine.Platform;

namespace Brirator.Engine.Editor;

/// <summary>
/// What the editor keeps between sessions, in <c>editor-settings.json</c> under the platform config directory:
/// the View menu's toggles, the Editor Settings window's choices, the window's place and the mission last opened.
/// </summary>
internal sealed class EditorSettings
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath => UserConfig.PathOf("editor-settings.json");

    public bool RenderFog { get; set; } = true;
    public bool ShowGrid { get; set; }
    public bool ShowTriggerAreas { get; set; } = true;
    public bool ShowRoutes { get; set; } = true;
    public bool ShowMissionBox { get; set; } = true;
    public bool ShowBasePads { get; set; } = true;
    public bool ShowTeamCircles { get; set; } = true;
    public WaitingGroupDisplay WaitingGroups { get; set; }
    public CybridLoadouts CybridLoadouts { get; set; }
    public SavedWindow? Window { get; set; }
    public string? LastMission { get; set; }

    /// <summary>Reads the stored settings. A missing file is a first run; one that cannot be read gives the defaults.</summary>
    public static EditorSettings Load()
    {
        string path = FilePath;
        if (!File.Exists(path))
            return new EditorSettings();

        try
        {
            return JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(path), SerializerOptions) ?? new EditorSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"Could not read {path} ({ex.Message}); default editor settings used.");
            return new EditorSettings();
        }
    }

    public void Save() => UserConfig.Write(FilePath, JsonSerializer.Serialize(this, SerializerOptions));
}
