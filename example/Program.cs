// The start: does the host application's part (PluginHost) and runs one command. See README.md.
using System.Globalization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Arguments of the form --name value become options and all others become words, in any order; a
// repeated option keeps its last value, and a trailing --name with nothing after it counts as a
// word.
var options = new Dictionary<string, string>();
var words = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--") && i + 1 < args.Length)
        options[args[i][2..]] = args[++i];
    else
        words.Add(args[i]);
}

var settings = new GlobalAppSettings();
if (options.TryGetValue("settings", out var settingsPath))
    PluginHost.LoadSettings(settings, settingsPath);

// The host is disposed when the program returns, whichever case ran.
using var host = PluginHost.Start(settings);
// List patterns need the exact word count; any other shape falls through to the usage text and
// exit code 2.
switch (words)
{
    case ["document", var processName, var windowTitle]:
        var document = host.FindDocument(new ApplicationInfo
        {
            ProcessName = processName,
            WindowTitle = windowTitle,
            ProcessId = options.TryGetValue("pid", out var pid) ? int.Parse(pid) : null,
            ProductMajorPart = options.TryGetValue("major", out var major) ? int.Parse(major) : null,
        });
        Console.WriteLine(document == null
            ? "no document"
            : $"{document.DocumentGroupName}\t{document.DocumentName}\t{document.DocumentType}");
        return 0;
    case ["dayview", var timelineFile, var day]:
        var (activities, error) = host.LoadDay(host.LoadTimeline(timelineFile), ParseDate(day));
        return Print(activities, error);
    // Here a bad date or a throwing Fetch is printed as an error with exit code 1; in dayview a
    // bad date throws out instead, and only the error that LoadDay returns is printed.
    case ["fetch", var timelineFile, var from, var to]:
        var timeline = host.LoadTimeline(timelineFile);
        try
        {
            return Print(host.Fetch(timeline, ParseDate(from), ParseDate(to)), null);
        }
        catch (Exception ex)
        {
            return Print(null, ex);
        }
    default:
        Console.Error.WriteLine("""
            usage: [--settings FILE] document <process name> "<window title>" [--pid N] [--major N]
                   [--settings FILE] dayview <timeline.json> <yyyy-MM-dd>
                   [--settings FILE] fetch <timeline.json> <from yyyy-MM-dd> <to yyyy-MM-dd>
            """);
        return 2;
}

// Only a four-digit year, a two-digit month and a two-digit day joined by hyphens parse; anything
// else throws FormatException.
static DateTime ParseDate(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

// An error takes priority over activities: the base exception's message is printed and 1 is
// returned, so activities must be non-null when error is null.
static int Print(Activity[] activities, Exception error)
{
    if (error != null)
    {
        Console.WriteLine($"error: {error.GetBaseException().Message}");
        return 1;
    }

    // Color prints as at least six hex digits, so 0x1E90FF gives #1e90ff while an opaque ARGB
    // value such as 0xFF1E90FF gives #ff1e90ff; a null group leaves both the group name and the
    // text after # empty.
    foreach (var a in activities)
        Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm}\t{a.EndTime:yyyy-MM-dd HH:mm}\t{a.DisplayName}\t{a.Group?.DisplayName}\t#{a.Group?.Color:x6}");
    return 0;
}
