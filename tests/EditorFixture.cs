using Brirator.Engine.Content;
using Brirator.Engine.Editor;
using Brirator.Engine.Platform;
using Brirator.Engine.Shell;
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform;
using DorbeVia.Core.Io.Transform.Common;
using DorbeVia.Core.Io.Transform.Msn;

namespace Tests;

/// <summary>A copy of the sample install, and missions opened in it the way EditorHost opens them, with no window.</summary>
internal sealed class EditorFixture : IDisposable
{
    public string Install { get; }
    public GameContent Content { get; }
    public ArchivedMissions Archived { get; }
    public ZoneCatalog Zones { get; }
    public CybridWeapons Cybrid { get; }

    private readonly string _cache;

    public EditorFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BriratorEditor.sln"))) root = Path.GetDirectoryName(root)!;
        Install = Path.Combine(Path.GetTempPath(), "brirator-tests-" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(root, "stubs", "install"), Install);
        _cache = Path.Combine(Install, "cache");
        Directory.CreateDirectory(_cache);
        Content = new GameContent(Path.Combine(Install, "VOL"));
        Archived = new ArchivedMissions(() => Content);
        Zones = new ZoneCatalog(Content, Archived);
        Cybrid = new CybridWeapons(Content, Archived);
    }

    /// <summary>A new mission on the sample zone, opened as File > New mission opens it.</summary>
    public EditorMission NewMission(string name = "TEST")
    {
        var zone = Zones.Zones[0];
        var (file, text) = DorbeVia.Core.Data.File.Msn.NewMission.Build(0, zone.Zone, false, zone.Width, zone.Height);
        var opened = MissionOpener.OpenNew(Content, Install, name,
            new MissionFileTransformer().Write(file),
            new MissionStringFileTransformer().Write(text), null, _cache,
            out var source, out var squad, out var failure);
        return Edit(opened, failure, name, source, squad);
    }

    /// <summary>A mission found by name, opened as Load from VOL opens it.</summary>
    public EditorMission Open(string name) =>
        Edit(MissionOpener.Open(Content, Install, name, _cache, out var source, out var squad, out var failure), failure, name,
            source, squad);

    /// <summary>An opened mission in the editor, as EditorHost hands it on; a failed open throws its failure.</summary>
    private EditorMission Edit(string? opened, string? failure, string name, MissionDocument source, MissionSquad squad) =>
        EditorMission.Open(Content, opened ?? throw new InvalidOperationException(failure), name,
            ShellWorkingFiles.DataDirectory(Install), source, squad, () => Content, Cybrid, Zones);

    public void Dispose() => Directory.Delete(Install, true);

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }
}
