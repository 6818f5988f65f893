/*
 * Builds a new mission (theater 1, zone 3, night) with its text, writes both, and checks that
 * parsing each gives an equivalent object. Rewriting the parsed mission must also reproduce the
 * exact bytes.
 */
using DorbeVia.Core.Data.File.Msn;
using DorbeVia.Core.Io.Transform.Common;

// Out of the build (Tests.csproj) until NewMission compiles.
public partial class MissionFileTests
{
    [Fact]
    public void NewMissionAndItsTextWriteAndParseBackUnchanged()
    {
        var (mission, text) = NewMission.Build(theater: 1, zone: 3, night: true, 2000000, 2000000);
        var strings = new MissionStringFileTransformer();
        var msn = Msn.Write(mission);
        var eng = strings.Write(text);
        Assert.Equivalent(mission, Msn.Parse(msn), strict: true);
        Assert.Equivalent(text, strings.Parse(eng), strict: true);
        Assert.Equal(msn, Msn.Write(Msn.Parse(msn)));
    }
}
