using Finkit.ManicTime.Shared.AppSettings;

/// <summary>A host started as example/ starts it, on a data dir of its own; the user's application data
/// folder (jump lists, Bluebeam's recent list) is one temporary folder for the whole test run.</summary>
public sealed class TestHost : IDisposable
{
    public static readonly string AppData = Directory.CreateTempSubdirectory("appdata").FullName;

    static TestHost() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);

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

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(DataDir, true);
    }
}
