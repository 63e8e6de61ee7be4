/*
 * Exercises the Custom Title plug-in inside a TestHost. Each test writes a rules file into the
 * plug-in's content folder, asks the host's FindDocument about a process name and window title,
 * and checks the DocumentInfo that comes back, or null. Rules are tab-separated lines: a process
 * name, a title pattern whose capture names the group, then an optional document pattern and
 * replacements. The jump-list tests also switch the plug-in on and put recent-file lists into the
 * shared AutomaticDestinations folder.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;

public class CustomTitleTests
{
    private static string RulesFile(TestHost test) => Path.Combine(test.ContentDir("Plugins.CustomTitle"), ".CustomTitle-settings");

    private static void WriteRules(TestHost test, params string[] rules) =>
        File.WriteAllText(RulesFile(test), string.Join(Environment.NewLine, rules) + Environment.NewLine);

    /// <summary>
    /// ProcessId stays null unless a test passes one; the jump-list tests pass one because, as the
    /// last test shows, the recent-file lookup is remembered per process id.
    /// </summary>
    private static DocumentInfo Find(TestHost test, string process, string title, int? pid = null) =>
        test.Host.FindDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = pid });

    [Fact]
    public void StartMovesTheOldRulesFileAndFollowsTheEnabledSetting()
    {
        // The constructor's action runs on the data folder before the plug-in starts, so the old
        // rules file is already there to be moved.
        using var test = new TestHost(dataDir => File.WriteAllText(Path.Combine(dataDir, Resource.EmptyYamlPath), "old rules"));
        var jumpLists = test.Host.Services.GetRequiredService<JumpListRecentFileRetriever>();

        Assert.Equal("old rules", File.ReadAllText(RulesFile(test)));
        Assert.False(File.Exists(Path.Combine(test.DataDir, Resource.EmptyYamlPath)));
        Assert.False(jumpLists.IsEnabled);
        test.Settings.Set(Settings.PluginEnabled, true);
        Assert.True(jumpLists.IsEnabled);
    }

    [Fact]
    public void StartDropsAnOldFileWithTheDefaultTextAndCreatesTheDefaultRules()
    {
        using var test = new TestHost(dataDir => File.WriteAllText(Path.Combine(dataDir, Resource.EmptyYamlPath), Resource.EmptyYamlContent));

        Assert.False(File.Exists(Path.Combine(test.DataDir, Resource.EmptyYamlPath)));
        Assert.Equal(Resource.EmptyYamlContent, File.ReadAllText(RulesFile(test)));
        Assert.Null(Find(test, "notepad", "notes.txt - Notepad"));
    }

    [Fact]
    public void RuleNamesTitleAndDocument()
    {
        using var test = new TestHost();
        WriteRules(test, "editor\t(.+) - Editor\t\\[(.*)\\]");

        var document = Find(test, "EDITOR", "notes.txt - Editor [~/work]");

        // The group name comes from the title pattern's capture and the document name from the
        // third column's capture over the whole title: "notes.txt - Editor [~/work]" gives
        // "notes.txt" and "~/work".
        Assert.Equal(("notes.txt", "~/work", "Title"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Null(Find(test, "editor", "no match"));
        Assert.Null(Find(test, "other", "notes.txt - Editor"));
    }

    [Fact]
    public void ReplacementsNameTheDocumentAndARuleWhoseReplacementDoesNotMatchIsSkipped()
    {
        using var test = new TestHost();
        WriteRules(test,
            "# a comment",
            "viewer\tpage\t(\\d+)$\tnot used\tskipped",
            "viewer\t^(\\w+) - Viewer\t^(\\w+)\tdoc-$1\ttitle-$1");

        var document = Find(test, "viewer", "plan - Viewer");

        // Replacements act as a regex replace over the whole title, so text outside the match
        // stays. "^(\w+) - Viewer" with "title-$1" covers all of "plan - Viewer" and gives
        // "title-plan". "^(\w+)" with "doc-$1" replaces only "plan" and gives "doc-plan - Viewer".
        Assert.Equal("title-plan", document.DocumentGroupName);
        Assert.Equal("doc-plan - Viewer", document.DocumentName);
    }

    [Fact]
    public void RuleInTheCommonRulesFileApplies()
    {
        var commonRules = Path.Combine(AppContext.BaseDirectory, ".customTitle-settings");
        File.WriteAllText(commonRules, "commonapp\t(.+) - Common" + Environment.NewLine);
        try
        {
            using var test = new TestHost();
            Assert.Equal("sheet", Find(test, "commonapp", "sheet - Common").DocumentName);
        }
        finally
        {
            File.Delete(commonRules);
        }
    }

    [Fact]
    public void ChangedRulesFileIsReadAgain()
    {
        using var test = new TestHost();
        WriteRules(test, "writer\t(.+) - Writer");
        Assert.Equal("a", Find(test, "writer", "a - Writer").DocumentName);

        WriteRules(test, "writer\t(.+) - Writer\t.+\tnew");

        // The new rules are picked up some time after the write, so the test polls for up to ten
        // seconds before the final check.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Find(test, "writer", "b - Writer").DocumentName != "new" && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        Assert.Equal("new", Find(test, "writer", "c - Writer").DocumentName);
    }

    private static readonly string JumpListDir =
        Directory.CreateDirectory(Path.Combine(TestHost.AppData, "Microsoft", "Windows", "Recent", "AutomaticDestinations")).FullName;

    [Fact]
    public void JumpListsGiveTheRecentFilesFullPath()
    {
        // Stub jump-list format, one path per line. The list is named after another program, so
        // the full path has to be found from the title's file name alone.
        File.WriteAllLines(Path.Combine(JumpListDir, "writer.automaticDestinations-ms"), ["/home/u/other.txt", "/home/u/docs/report.txt"]);
        using var test = new TestHost();
        WriteRules(test, "jumper\t(.+) - Jumper");
        test.Settings.Set(Settings.PluginEnabled, true);

        var document = Find(test, "jumper", "report.txt - Jumper", pid: 42);

        Assert.Equal(("report.txt", "/home/u/docs/report.txt"), (document.DocumentGroupName, document.DocumentName));
        Assert.Equal("unknown.txt", Find(test, "jumper", "unknown.txt - Jumper", pid: 42).DocumentName);
    }

    [Fact]
    public void FileMissingFromTheJumpListsIsLookedUpAgainThenTheTitleAloneIsKept()
    {
        var jumpList = Path.Combine(JumpListDir, "retrier.automaticDestinations-ms");
        File.WriteAllLines(jumpList, ["/home/u/first.txt"]);
        using var test = new TestHost();
        WriteRules(test, "retrier\t(.+) - Retrier");
        test.Settings.Set(Settings.PluginEnabled, true);
        for (var lookUp = 0; lookUp < 4; lookUp++)
            Assert.Equal("late.txt", Find(test, "retrier", "late.txt - Retrier", pid: 7).DocumentName);

        File.AppendAllLines(jumpList, ["/home/u/late.txt"]);

        // Once the file is listed, process 7 still gets the title alone because its lookups are
        // over. Process 8 has not been looked up yet, so it reads the lists and finds the path.
        Assert.Equal("late.txt", Find(test, "retrier", "late.txt - Retrier", pid: 7).DocumentName);
        Assert.Equal("/home/u/late.txt", Find(test, "retrier", "late.txt - Retrier", pid: 8).DocumentName);
    }
}
