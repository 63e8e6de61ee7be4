using System.Runtime.InteropServices;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

/// <summary>A host started as example/ starts it, on a data dir of its own. For the whole test run, the
/// user's application data folder (jump lists, Bluebeam's recent list) is one temporary folder, and
/// stubs/Servers answers from calendars.json, the parts' addresses pointed at it.</summary>
public sealed class TestHost : IDisposable
{
    public static readonly string AppData = Directory.CreateTempSubdirectory("appdata").FullName;

    static TestHost()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        var certificate = Path.Combine(AppData, "stub-servers.pem");
        SetNativeEnvironmentVariable("SSL_CERT_FILE", certificate, 1); // OpenSSL reads the process's own environment
        var servers = StubServers.Create(Path.Combine(AppContext.BaseDirectory, "calendars.json"), 0, 0, certificate);
        servers.StartAsync().GetAwaiter().GetResult();
        var addresses = servers.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
        var http = addresses.Single(a => a.StartsWith("http:"));
        var https = addresses.Single(a => a.StartsWith("https:")).Replace("127.0.0.1", "localhost");
        Environment.SetEnvironmentVariable("GRAPH_BASE_URL", $"{http}/v1.0/");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL", $"{http}/calendar/v3/");
        Environment.SetEnvironmentVariable("EWS_URL", $"{https}/ews/exchange.asmx");
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    public TestHost(Action<string> prepareDataDir = null)
    {
        DataDir = Directory.CreateTempSubdirectory("data").FullName;
        prepareDataDir?.Invoke(DataDir);
        Settings.Set(GlobalAppSettings.DataDirKey, DataDir);
        Host = PluginHost.Start(Settings);
    }

    public string DataDir { get; }
    public GlobalAppSettings Settings { get; } = new();
    public PluginHost Host { get; }
    public string ContentDir(string part) => Path.Combine(DataDir, "Plugins", part);

    /// <summary>An activity a line: days and times, names, group colour, and whether it is inactive.</summary>
    public static string[] Lines(IEnumerable<Activity> activities) => activities
        .Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} / {a.Group.DisplayName} {a.Group.Color:x6}{(a.IsActive ? "" : " inactive")}")
        .ToArray();

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(DataDir, true);
    }
}
