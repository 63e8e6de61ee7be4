// The start: does the host application's part (PluginHost) and runs one command. See README.md.
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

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

using var host = PluginHost.Start(settings);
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
    default:
        Console.Error.WriteLine("""
            usage: [--settings FILE] document <process name> "<window title>" [--pid N] [--major N]
            """);
        return 2;
}
