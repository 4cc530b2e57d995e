using System.IO;
using System.Text;
using Xunit;

// The manufactory arrival's saved gates and the hall's mesh packets.
public class ArrivalAndHallTests
{
    [Fact]
    public void ArrivalOpensTheGateOnlyAfterBriefingGearHandoffAndTheMap()
    {
        var a = new ManufactoryArrivalState();
        Assert.False(a.CanPull || a.CanBegin(ManufactoryArrivalState.Handoff));
        Assert.True(a.CanBegin(ManufactoryArrivalState.Briefing));
        a.End(1102);
        Assert.False(a.CanBegin(ManufactoryArrivalState.Briefing));
        Assert.False(a.CanBegin(ManufactoryArrivalState.Handoff));
        a.End(1105);
        Assert.False(a.handoff);
        Assert.True(a.Pull());
        Assert.False(a.Pull());
        a.End(1105);
        Assert.True(a.CanBegin(ManufactoryArrivalState.Meeting));
        // Ending 1119 counts only once map is set: the first call leaves introduced false, and the
        // second opens the gate.
        a.End(1119);
        Assert.False(a.introduced);
        a.map = true;
        a.End(1119);
        Assert.True(a.CanEnter);
        Assert.False(a.CanBegin(ManufactoryArrivalState.Meeting));
    }

    [Fact]
    public void ArrivalMigratesOldSavesAndEarnsOneCameoPerFinishedStage()
    {
        var faculty = new FacultyProgress05();
        var kept = new ManufactoryArrivalState { briefing = true };
        // A saved state passed in comes back as the same instance, so briefing alone still cannot
        // enter; with null, a new state is built from faculty, and worksReached is then enough.
        Assert.Same(kept, ManufactoryArrivalState.Migrate(faculty, kept));
        Assert.False(kept.CanEnter);
        faculty.worksReached = true;
        Assert.True(ManufactoryArrivalState.Migrate(faculty, null).CanEnter);
        Assert.Equal(0, ManufactoryArrivalState.EligibleCameos(faculty));
        faculty.phase = FacultyPhase05.Complete;
        faculty.marking.done = true;
        // Cameos come back as a bit mask: with no stage finished it is 0, and the complete phase
        // plus finished marking give 1 | 4 = 5.
        Assert.Equal(1 | 4, ManufactoryArrivalState.EligibleCameos(faculty));
    }

    [Fact]
    public void HallArchiveDecodesNamedPartsAndRejectsOtherData()
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Packet traced: tag "OHA1", one part, its name, then the counts 2 and 3; each vertex
            // is 8 floats (position xyz, normal xyz, wash xy) and 4 ink bytes, and 3 indices
            // follow, so vertex 1 gives position (1,2,3), wash.y 1 and ink alpha 127.
            w.Write(Encoding.ASCII.GetBytes("OHA1")); w.Write(1); w.Write("Посох"); w.Write(2); w.Write(3);
            for (int v = 0; v < 2; v++) { foreach (float f in new[] { v, 2f, 3f, 0f, 1f, 0f, .5f, v }) w.Write(f); w.Write(new byte[] { 10, 20, 30, (byte)(v * 127) }); }
            w.Write(0); w.Write(1); w.Write(1);
        }
        var part = Assert.Single(OpeningHallArchive.Decode(stream.ToArray()));
        Assert.Equal("Посох", part.name);
        Assert.Equal(new UnityEngine.Vector3(1f, 2f, 3f), part.pos[1]);
        Assert.Equal(UnityEngine.Vector3.up, part.norm[0]);
        Assert.Equal(1f, part.wash[1].y);
        Assert.Equal(127, part.ink[1].a);
        Assert.Equal(new[] { 0, 1, 1 }, part.tri);
        // Bytes that do not open with the tag throw InvalidDataException instead of yielding
        // parts.
        Assert.Throws<InvalidDataException>(() => OpeningHallArchive.Decode(Encoding.ASCII.GetBytes("PNG!\0\0\0\0")));
    }
}
