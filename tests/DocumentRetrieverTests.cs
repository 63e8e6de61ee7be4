/*
 * Tests two document retrievers directly and one through the host: BluebeamRevuRetriever's
 * process-name check, the binary recent-list reader, a Revu title that no pattern matches, and a
 * retriever failure that FindDocument must absorb by returning null.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.BluebeamRevu;

public class DocumentRetrieverTests
{
    /// <summary>
    /// This subclass exists only to reach the protected CheckForProcess.
    /// </summary>
    private class RevuProbe : BluebeamRevuRetriever
    {
        public bool IsRevu(string processName) => CheckForProcess(new ApplicationInfo { ProcessName = processName });
    }

    [Fact]
    public void BluebeamChecksItsProcessesAndReadsTheRecentList()
    {
        var probe = new RevuProbe();
        Assert.True(probe.IsRevu("revu32"));
        Assert.True(probe.IsRevu("Revu30"));
        // Names with digits after Revu pass in either case; the bare name does not.
        Assert.False(probe.IsRevu("Revu"));

        var stream = new MemoryStream();
        // Fields are written in the order ReadDocumentEntries reads them. BinaryWriter prefixes
        // each string with its length, which BinaryReader.ReadString expects. Passing true for
        // leaveOpen keeps the stream usable after the writer is disposed.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(1u);
            writer.Write(0L);
            writer.Write(2u);
            foreach (var (file, id) in new[] { ("plan.pdf", 7), ("site.pdf", 8) })
            {
                writer.Write(0L);
                writer.Write(false);
                writer.Write("/projects");
                writer.Write(file);
                writer.Write(new DateTime(2026, 12, 1).Ticks);
                writer.Write(id);
                writer.Write("title");
                writer.Write(" subtitle ");
            }
        }
        stream.Position = 0;

        var entries = DocumentReader.ReadDocumentEntries(new BinaryReader(stream, Encoding.UTF8));

        Assert.Equal(["plan.pdf", "site.pdf"], entries.Select(e => e.FileName));
        // The subtitle comes back trimmed and the ticks come back as a DateTime.
        Assert.Equal(("/projects", 8, "subtitle", new DateTime(2026, 12, 1)),
            (entries[1].Directory, entries[1].Id, entries[1].Subtitle, entries[1].LastWriteTimeUtc));
    }

    [Fact]
    public void BluebeamTitleThatThePatternsDoNotMatchGivesNoDocument()
    {
        var listDir = Directory.CreateDirectory(Path.Combine(TestHost.AppData, "Bluebeam\\Revu\\30"));
        File.WriteAllBytes(Path.Combine(listDir.FullName, "RecentList.db"), new byte[16]);
        var application = new ApplicationInfo { ProcessName = "Revu30", WindowTitle = "plan.pdf - Revu", ProductMajorPart = 30 };

        Assert.Null(new BluebeamRevuRetriever().GetDocument(application));
    }

    [Fact]
    public void MsProjectFailureIsLoggedAndTheHostGoesOn()
    {
        using var test = new TestHost();
        Assert.Null(test.Host.FindDocument(new ApplicationInfo { ProcessName = "WINPROJ", WindowTitle = "plan.mpp" }));
    }
}
