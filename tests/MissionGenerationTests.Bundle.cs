using DorbeVia.Core.Data.File.Msn;

namespace Tests;

public partial class MissionGenerationTests
{
    [Fact]
    public void A_bundle_gives_back_its_mission_text_and_about()
    {
        var about = new MissionAbout("Ann", "A walk", "2026-12-14", 2);
        var bytes = MissionBundle.Write("WALK", [1, 2, 3], new Dictionary<string, byte[]> { [".ENG"] = [4, 5] }, about, null);

        var bundle = MissionBundle.Read(bytes, [".ENG"], out var failure);

        Assert.Null(failure);
        Assert.Equal(("WALK", about), (bundle!.Name, bundle.About));
        Assert.Equal([1, 2, 3], bundle.Msn);
        Assert.Equal([4, 5], bundle.Text(".eng"));
    }

    [Fact]
    public void A_bundle_with_no_mission_is_refused()
    {
        using var stream = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create, true))
            zip.CreateEntry("WALK.ENG");

        Assert.Null(MissionBundle.Read(stream.ToArray(), [".ENG"], out var failure));
        Assert.Equal("The bundle holds no .MSN file.", failure);
    }
}
