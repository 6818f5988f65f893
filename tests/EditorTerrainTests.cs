/*
 * Checks terrain editing: replacing a zone's terrain from a height image, the checks that refuse a
 * bad image, heightmap export, sculpting with undo, and removing unused positions. Terrain changes
 * follow the Request then RunRequest pattern and report through Failure and Note. The sculptor is
 * driven by Update, Press, Hold and Release and works only once the mission has a zone of its own;
 * mission.History.Undo is used to show which changes are single steps.
 */
using Brirator.Engine.Editor;
using Brirator.Engine.Numerics;
using Brirator.Engine.Platform;
using DorbeVia.Core.Data.File.Dat.Sim;
using StbImageWriteSharp;

namespace Tests;

public class EditorTerrainTests
{
    /// <summary>
    /// Writes the bytes under the fixture's install and returns the path, so each test reads its
    /// image back from disk.
    /// </summary>
    private static string Image(EditorFixture fixture, string name, byte[] bytes)
    {
        var path = Path.Combine(fixture.Install, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void An_image_replaces_the_terrain_under_a_zone_of_its_own_and_moves_positions_to_its_center()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var zone = mission.Zone;
        // A 128x128 gray image with every pixel set to 40 is read as heights, then turned into
        // zone files.
        var path = Image(fixture, "hills.png", PngEncoder.EncodeGray(128, 128, Enumerable.Repeat((byte)40, 128 * 128).ToArray()));
        var heights = TerrainImages.Read(path, out var failure);
        Assert.Null(failure);
        mission.Terrain.Request(ZoneFiles.Create(heights!, 13, 64));
        mission.Terrain.RunRequest();
        Assert.Null(mission.Terrain.Failure);
        // The replacement gives the mission a different zone, terrain 128 cells wide, and a note
        // that positions were moved.
        Assert.NotEqual(zone, mission.Zone);
        Assert.Equal(128, mission.Scene.World.Terrain.Width);
        Assert.StartsWith("Every position moved", mission.Terrain.Note);
        mission.History.Undo();
        // One Undo restores the first zone and drops the mission's own zone.
        Assert.Equal(zone, mission.Zone);
        Assert.Null(mission.OwnZone);
    }

    [Fact]
    public void A_terrain_image_of_the_wrong_size_or_in_color_is_refused()
    {
        using var fixture = new EditorFixture();
        Assert.Null(TerrainImages.Read(Image(fixture, "wide.png", PngEncoder.EncodeGray(128, 64, new byte[128 * 64])), out var failure));
        Assert.Equal("The image is 128x64 pixels; a terrain image is 64x64 or 128x128 or 256x256 or 512x512.", failure);
        var rgb = new byte[64 * 64 * 3];
        // Byte 3 * 70 = 210 is the red channel of pixel 70; in a 64-wide image 70 = 1 * 64 + 6,
        // which is pixel (6, 1), the one the message names.
        rgb[3 * 70] = 9;
        using var png = new MemoryStream();
        new ImageWriter().WritePng(rgb, 64, 64, ColorComponents.RedGreenBlue, png);
        Assert.Null(TerrainImages.Read(Image(fixture, "red.png", png.ToArray()), out failure));
        Assert.StartsWith("The image has color: pixel (6, 1) is not gray.", failure);
        Assert.Null(TerrainImages.Read(Image(fixture, "short.raw", new byte[100]), out failure));
        Assert.StartsWith("The raw file is 100 bytes;", failure);
    }

    [Fact]
    public void The_exported_heightmap_reads_back_as_the_same_terrain()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var (width, height, data) = mission.Terrain.Heightmap();
        var path = Image(fixture, "TEST.png", TerrainImages.WritePng(width, height, data));
        // The exported PNG must read back to exactly the same height bytes.
        Assert.Equal(data, TerrainImages.Read(path, out _));
    }

    [Fact]
    public void Its_own_terrain_is_copied_then_a_stroke_raises_the_ground_in_one_undo_step()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var sculptor = mission.Sculptor;
        var terrain = mission.Scene.World.Terrain;
        int cell = terrain.Width / 2;
        // The middle cell is turned into world units by multiplying by CellSize, so the stroke
        // lands on the cell sampled before and after.
        var ground = new Vec3i(cell * (int)terrain.CellSize, cell * (int)terrain.CellSize, 0);
        byte before = terrain.LoadedHeightAt(cell, cell);
        sculptor.Update(true);
        // CopyZone gives null on success, and the mission then has its own zone, different from
        // the fixture's first zone.
        Assert.Null(mission.Terrain.CopyZone());
        Assert.NotNull(mission.OwnZone);
        Assert.NotEqual(fixture.Zones.Zones[0].Zone, mission.Zone);
        sculptor.Tool = SculptTool.Raise;
        sculptor.Press(ground, false);
        // The stroke is a press, five holds of 0.1 each and a release.
        for (int frame = 0; frame < 5; frame++) sculptor.Hold(ground, 0.1, false);
        sculptor.Release();
        Assert.True(terrain.LoadedHeightAt(cell, cell) > before);
        // The first Undo takes back the whole stroke; the second takes back the copy, so the copy
        // and the stroke are separate steps.
        mission.History.Undo();
        Assert.Equal(before, terrain.LoadedHeightAt(cell, cell));
        mission.History.Undo();
        Assert.Null(mission.OwnZone);
    }

    [Fact]
    public void Sculpting_a_shared_zone_asks_first_and_yields_while_an_area_is_placed()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var sculptor = mission.Sculptor;
        sculptor.Update(true);
        sculptor.Press(new Vec3i(1000, 1000, 0), false);
        // On the shared zone a press asks first and starts no stroke.
        Assert.True(sculptor.Asking);
        Assert.False(sculptor.Stroking);
        mission.AreaPlacing.BeginBox();
        // While a box area is being placed, Update leaves the sculptor inactive.
        sculptor.Update(true);
        Assert.False(sculptor.Active);
    }

    [Fact]
    public void Shift_click_picks_up_the_elevation_and_the_brush_steps_by_halves_below_one_cell()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var sculptor = mission.Sculptor;
        var terrain = mission.Scene.World.Terrain;
        var ground = new Vec3i(100 * (int)terrain.CellSize, 100 * (int)terrain.CellSize, 0);
        sculptor.Update(true);
        sculptor.Tool = SculptTool.SetHeight;
        // With the pick flag set, the press reads the elevation at cell (100, 100) instead of
        // asking about the shared zone.
        sculptor.Press(ground, true);
        Assert.Equal(terrain.LoadedHeightAt(100, 100), sculptor.Elevation);
        Assert.False(sculptor.Asking);
        // A shrink larger than the radius clamps at MinRadius, and Grow(2) from there gives 2.
        sculptor.Grow(-10);
        Assert.Equal(TerrainSculptor.MinRadius, sculptor.Radius);
        sculptor.Grow(2);
        Assert.Equal(2f, sculptor.Radius);
    }

    [Fact]
    public void Unused_positions_are_removed_at_once_unless_the_play_area_would_shrink()
    {
        using var fixture = new EditorFixture();
        var mission = fixture.NewMission();
        var unused = mission.UnusedPoints;
        int count = unused.Count;
        unused.Request();
        unused.RunRequest();
        // The first removal leaves the count unchanged.
        Assert.Equal(count, unused.Count);
        // A box from (1, 1) to (2,000,000, 2,000,000) is added first; after that, the same removal
        // takes every unused position, and one Undo brings them all back.
        Assert.Null(mission.Areas.CreateBox(new Vec3i(1, 1, 0), new Vec3i(2_000_000, 2_000_000, 0)));
        unused.Request();
        unused.RunRequest();
        Assert.Equal(0, unused.Count);
        mission.History.Undo();
        Assert.Equal(count, unused.Count);
    }
}
