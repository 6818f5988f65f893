using System.Globalization;
using DorbeVia.Core.Data.File.Dat.Sim;
using DorbeVia.Core.Data.File.Msn;
using Brirator.Engine.Content;
using Brirator.Engine.Numerics;
using Brirator.Engine.Scene;
using Brirator.Engine.Terrain;

namespace Brirator.Engine.Editor;

sealed class TerrainChanger
{
    public TerrainChanger(GameContent content, MissionDocument source, MissionScene scene, MissionIndex index, EditHistory history,
        TerrainLeveller leveller, SceneSync sync, MissionOverlay overlay, TerrainMaterialTable materials, int detailLevel,
        Func<short> freeZone)
    {
        _content = content;
        _source = source;
        _scene = scene;
        _index = index;
        _history = history;
        _leveller = leveller;
        _sync = sync;
        _overlay = overlay;
        _materials = materials;
        _detailLevel = detailLevel;
        _freeZone = freeZone;
        _flyers = new FlyerHeights(source, index);
    }

    const int PointRow = 6;

    readonly GameContent _content;
    readonly MissionDocument _source;
    readonly MissionScene _scene;
    readonly MissionIndex _index;
    readonly EditHistory _history;
    readonly TerrainLeveller _leveller;
    readonly SceneSync _sync;
    readonly MissionOverlay _overlay;
    readonly TerrainMaterialTable _materials;
    readonly int _detailLevel;
    readonly Func<short> _freeZone;
    readonly FlyerHeights _flyers;
    ZoneFiles? _requested;

    /// <summary>The terrain has been swapped whole, so anything built from it needs
    /// throwing away.</summary>
    public event Action? WorldChanged;

    /// <summary>The terrain has been replaced. Every position has been moved by the given number
    /// of world units east and north; the grid is what the terrain was before.</summary>
    public event Action<int, int, HeightGrid>? Replaced;

    /// <summary>The zone file of the terrain shown in place of the one the tables name, or null
    /// while no replacement has been chosen.</summary>
    public ZoneFiles? OwnZone { get; private set; }

    /// <summary>The zone of the terrain the game builds, as the launch header names it.</summary>
    public short Zone => _source.LaunchHeader[1];

    /// <summary>How big a tile is, as cell and height shifts of the terrain shown.</summary>
    public (int Cell, int Height) Scale =>
        (_scene.World.Terrain.CellSizeShift, _scene.World.Terrain.HeightScale);

    /// <summary>Why the terrain cannot be replaced, or null if it can.</summary>
    public string? WhyFixed =>
        _source.Generation.Header[1].HasValue ? "The launch sets the zone." : null;

    /// <summary>Why the last replacement failed, or null.</summary>
    public string? Failure { get; private set; }

    /// <summary>What the last replacement moved, or null — for the panel to say.</summary>
    public string? Note { get; private set; }

    /// <summary>Shows a zone file as the terrain. No positions and no zone word are touched.</summary>
    public void Load(ZoneFiles zone) => OwnZone = zone;

    public void Request(ZoneFiles zone) => _requested = zone;

    public void RunRequest()
    {
        if (_requested is not { } zone) return;
        // Cleared before running, so a failed request is not retried on the next call. Only the
        // latest request made since the last run is used.
        _requested = null;
        // Cleared so a failed replacement shows no note left from an earlier one.
        Note = null;
        Failure = Replace(zone);
    }

    /// <summary>The shown terrain's heights. Without a zone of its own, the table's file is
    /// read back from the launch's zone.</summary>
    public (int Width, int Height, byte[] Data) Heightmap()
    {
        // A copy, so callers cannot write into the zone's heights.
        if (OwnZone is { } shown) return (shown.Side, shown.Side, shown.Heights.ToArray());
        var image = TerrainZoneLoader.ReadHeightmapImage(_content, Zone);
        return ((int)image.Cols, (int)image.Rows, image.ImageData);
    }

    string? Replace(ZoneFiles zone)
    {
        if (WhyFixed is { } why) return why;
        // Only the first replacement takes a free zone number. Once a zone of its own is shown,
        // the launch header already names it, and that number is kept.
        var number = OwnZone != null ? Zone : _freeZone();
        var before = _scene.World.Terrain;
        var after = TerrainZoneLoader.FromZone(zone, _materials, new SimRandom(), 0, _detailLevel);
        var oldOwn = OwnZone;

        // A different size is taken from the middle: every position keeps its place about the center.
        var dx = (int)((after.WorldWidth - before.WorldWidth) / 2);
        var dy = (int)((after.WorldHeight - before.WorldHeight) / 2);

        // Read before the ground moves: a flyer's height is what the ground holds under it.
        var flyers = _flyers.Read();

        // The ground swaps first, before the change.
        Swap(after, zone);
        var skipped = new List<string>();
        int raised = 0, sums = 0;
        MsnEdit change;
        try
        {
            change = _source.Change(() =>
            {
                if (number != Zone) _source.SetHeaderWord(1, number);

                if (dx != 0 || dy != 0)
                {
                    // Every point record is moved once per distinct id; a point that is the sum
                    // of two others is left as it is and only counted, since it follows them.
                    foreach (var x in _source.Mission.Points?.Select(@record => @record.GUID).Distinct().ToList()
                        ?? [])
                    {
                        _source.RewriteEvery<MapPoint22>(PointRow, x, @record =>
                        {
                            if (@record.SumFlag != 0) sums++;
                            else { @record.X += dx; @record.Y += dy; }
                        });
                    }
                }

                // A flyer moves by the new ground at its shifted spot less the old ground at its
                // old spot. Ground 100 before and 140 after raises it 40. Positions come from the
                // read taken before the shift, hence the added dx and dy.
                raised = _flyers.Raise(flyers, dx, dy, flyer =>
                    after.HeightAtWorld(flyer.X + dx, flyer.Y + dy) - before.HeightAtWorld(flyer.X, flyer.Y), skipped);
            });
        }
        catch (InvalidOperationException error)
        {
            // The ground was swapped before the change, so it goes back with it.
            Swap(before, oldOwn);
            // Synced on failure too, so the scene matches the restored ground.
            _sync.Sync();
            return error.Message;
        }

        _sync.Sync();
        // Recorded only once the change succeeded. The edit holds both grids and both zones, so
        // undo and redo swap without reloading.
        _history.Record(new TerrainEdit(this, change, (before, oldOwn), (after, zone), dx, dy));
        // The grid passed is the one just replaced, so listeners can still read the old heights.
        Replaced?.Invoke(dx, dy, before);

        var notes = new List<string>();
        if (dx != 0 || dy != 0)
            notes.Add($"Every position moved {Meters(Math.Abs(dx))} {(dx < 0 ? "west" : "east")} and " +
                      $"{Meters(Math.Abs(dy))} {(dy < 0 ? "south" : "north")}, keeping its place about the terrain's center.");
        // A sum left as stored still moves 2·dx, 2·dy, because each of the two points it adds
        // moved dx, dy.
        if (sums > 0) notes.Add($"Positions that are the sum of two others moved twice as far: {sums}.");
        if (raised > 0) notes.Add($"Flyer positions moved up or down with the ground under them: {raised}.");
        if (skipped.Count > 0) notes.Add("Flyer positions left at their height: " + string.Join(" ", skipped));
        Note = notes.Count > 0 ? string.Join(" ", notes) : null;
        return null;
    }

    /// <summary>Meters, for the replacement's note: 166⅔ world units to the meter.</summary>
    static string Meters(int worldUnits) =>
        (worldUnits / 166.66667f).ToString("#,0", CultureInfo.InvariantCulture) + " m";

    /// <summary>Copies the table's terrain into a zone of its own under a free zone number,
    /// and shows it. Nothing happens while a zone of its own is already shown.</summary>
    public string? CopyZone()
    {
        if (WhyFixed is { } why) return why;
        // Not a failure: with a zone of its own already shown there is nothing to copy.
        if (OwnZone is { } shown) return null;

        ZoneFiles zone;
        MsnEdit change;
        try
        {
            var heights = Heightmap();
            var scale = Scale;
            zone = ZoneFiles.Create(heights.Data, scale.Cell, scale.Height);
        }
        catch (Exception error) when (error is InvalidDataException or FileNotFoundException or ArgumentException)
        {
            return error.Message;
        }

        // Taken on the simulation thread, or the frame the editor is drawing from
        // dereferences a zone word that has moved on.
        var number = _freeZone();
        try
        {
            change = _sync.Run(() => _source.Change(() => _source.SetHeaderWord(1, number)));
        }
        catch (InvalidOperationException error) { return error.Message; }

        // Set only after the header word changed, so a refused change leaves the shown terrain as
        // it was.
        OwnZone = zone;
        _history.Record(new OwnZoneEdit(this, change, zone));
        return null;
    }

    /// <summary>The shown terrain, as it stands, taken as the zone of its own.
    /// Held until <see cref="PutSculpted"/> or the next swap replaces it.</summary>
    internal ZoneFiles TakeSculpted()
    {
        var grid = _scene.World.Terrain;
        var side = grid.Width;
        var heights = new byte[side * grid.Height];
        // The top row first, as .hpl stores it.
        for (var y = 0; y < grid.Height; y++)
        {
            // Grid row y lands at stored row Height-1-y. With a height of 4, row 0 is written at
            // offset 3·side.
            var from = (grid.Height - 1 - y) * side;
            for (var x = 0; x < side; x++) heights[from + x] = grid.LoadedHeightAt(x, y);
        }
        return OwnZone = ZoneFiles.Create(heights, grid.CellSizeShift, grid.HeightScale);
    }

    internal void PutSculpted(ZoneFiles zone) => OwnZone = zone;

    void Swap(HeightGrid terrain, ZoneFiles? zone)
    {
        OwnZone = zone;

        // Both sets, each object once: resurfacing must set down exactly what the world has.
        var epoch = _index.Objects.Concat(_sync.Built).Distinct(ReferenceEqualityComparer.Instance)
            .Cast<SceneObject>().ToList();
        _scene.ReplaceTerrain(terrain, _index.Objects, _index.BasePads, epoch);

        // The new ground's heights, for everything built from the old positions.
        foreach (var x in _index.Objects) _sync.Place(x, x.Object.Position, x.Object.Heading);

        // The levels are measured against the height map, so the old borders no longer hold.
        _leveller.Reset();
        _overlay.Redrape();
        WorldChanged?.Invoke();
    }


    // The whole terrain, taken at once when another one replaces it.
    sealed record TerrainEdit(TerrainChanger Changer, MsnEdit Change, (HeightGrid Terrain, ZoneFiles? Own) Before,
        (HeightGrid Terrain, ZoneFiles? Own) After, int East, int North) : IEditorEdit
    {
        public void Undo()
        {
            Changer._source.Undo(Change); Changer.Swap(Before.Terrain, Before.Own); Changer._sync.Sync();
            // Undo reports the reverse shift, and the grid given is the one shown just before, as
            // in a replacement.
            Changer.Replaced?.Invoke(-East, -North, After.Terrain);
        }

        public void Redo()
        {
            Changer._source.Redo(Change); Changer.Swap(After.Terrain, After.Own); Changer._sync.Sync();
            Changer.Replaced?.Invoke(East, North, Before.Terrain);
        }
    }

    // A zone of its own taken for the shown terrain; the zone word goes back with the change.
    sealed record OwnZoneEdit(TerrainChanger Changer, MsnEdit Change, ZoneFiles Zone) : IEditorEdit
    {
        public void Undo() { Changer._sync.Undo(Change); Changer.OwnZone = null; }

        public void Redo() { Changer._sync.Redo(Change); Changer.OwnZone = Zone; }
    }
}

/// <summary>How to make a texture from a height field, and how to drop it.</summary>
sealed record TerrainPictures(Func<byte[], int, Brirator.Engine.Gl.GpuTexture> Picture, Action<byte[]> Forget);
