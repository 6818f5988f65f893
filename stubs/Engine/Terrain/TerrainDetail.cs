// Stands in for the engine's TerrainDetail (real work): the terrain detail option the game keeps in its Prefs.cfg.
using DorbeVia.Core.Io;

namespace Brirator.Engine.Terrain;

public static class TerrainDetail
{
    const string Prefs = "Prefs.cfg";
    const int DetailOption = 12;

    /// <summary>The level set in the working folder's Prefs.cfg, 0 without one.</summary>
    public static int LevelFrom(string dataDirectory)
    {
        var path = CaseInsensitivePath.Combine(dataDirectory, Prefs);
        var bytes = File.Exists(path) ? File.ReadAllBytes(path) : [];
        return bytes.Length > DetailOption ? bytes[DetailOption] : 0;
    }
}
