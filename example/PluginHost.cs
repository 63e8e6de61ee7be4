// The host's part, as the start and the tests need it: composes the host stand-in's services, runs every
// part's IServiceConfigurator, builds the provider and creates each [Plugin] class.
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Timelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.WizardView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

public sealed class PluginHost : IDisposable
{
    /// <summary>
    /// These are the assemblies scanned. Their order sets the order in which configurators run and
    /// plugins are created.
    /// </summary>
    public static readonly Assembly[] Parts =
    [
        typeof(Plugins.BluebeamRevu.BluebeamRevuRetriever).Assembly,
        typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly,
        typeof(Plugins.MsProject.MsProjectRetriever).Assembly,
        typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly,
        typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarPlugin).Assembly,
    ];

    /// <summary>
    /// CreateFactory is found by reflection so that it can be closed over each service type at run
    /// time.
    /// </summary>
    private static readonly MethodInfo CreateFactoryMethod =
        typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static);

    private readonly ServiceProvider services;

    private PluginHost(ServiceProvider services, List<object> plugins)
    {
        this.services = services;
        Plugins = plugins;
    }

    public IServiceProvider Services => services;
    public List<object> Plugins { get; }

    public static PluginHost Start(GlobalAppSettings settings)
    {
        var collection = new ServiceCollection();
        collection.AddSingleton(settings);
        collection.AddSingleton<TimelineTypeRegistry>();
        // The three interface registrations below forward to one TimelineTypeRegistry singleton
        // rather than creating three instances.
        collection.AddSingleton<ITimelineTypeRegistry>(p => p.GetRequiredService<TimelineTypeRegistry>());
        collection.AddSingleton<ITimelineFactory>(p => p.GetRequiredService<TimelineTypeRegistry>());
        collection.AddSingleton<ITimelineEntityFactory>(p => p.GetRequiredService<TimelineTypeRegistry>());
        collection.AddSingleton<SourceTypeRegistry>();
        collection.AddSingleton<ISourceTypeRegistry>(p => p.GetRequiredService<SourceTypeRegistry>());
        collection.AddSingleton<ITranslator>(Translation.Current);
        collection.AddSingleton<TimelinesMessageClient>();
        collection.AddSingleton<IPersistedQueriesClient, PersistedQueriesClient>();

        // AssemblyDir is the part's own folder. ContentDir is DataDir/Plugins/<assembly name>.
        var contexts = Parts.ToDictionary(part => part, part => new PluginContext
        {
            AssemblyDir = Path.GetDirectoryName(part.Location),
            ContentDir = Path.Combine(settings.GetSnapshot().DataDir(), "Plugins", part.GetName().Name),
        });
        // Each part's types are read once and reused both for its configurators and for its
        // plugins.
        var types = Parts.ToDictionary(part => part, LoadableTypes);
        foreach (var part in Parts)
        {
            // Each configurator gets the part's PluginContext only if one of its constructors
            // takes it. All configurators add to the same collection before the provider is built.
            foreach (var type in types[part].Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
                ((IServiceConfigurator)Activator.CreateInstance(type, ContextArgument(type, contexts[part])))
                    .ConfigureServices(collection);
        }

        // The host hands a Func<T> for every service T.
        foreach (var serviceType in collection.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList())
            collection.AddTransient(typeof(Func<>).MakeGenericType(serviceType),
                p => CreateFactoryMethod.MakeGenericMethod(serviceType).Invoke(null, [p]));

        // The Func<T> loop above works on a copied list because it adds to the collection it
        // reads. It skips open generic types because Func<> cannot be closed over them.
        var provider = collection.BuildServiceProvider();
        // Every [Plugin] type in each part is created through ActivatorUtilities, so its
        // constructor parameters come from the provider, plus the context when a constructor takes
        // one.
        var plugins = Parts.SelectMany(part => types[part]
                .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(t => ActivatorUtilities.CreateInstance(provider, t, ContextArgument(t, contexts[part]))))
            .ToList();
        return new PluginHost(provider, plugins);
    }

    /// <summary>Asks each document retriever in call order; one that fails is logged and the next is asked.</summary>
    public DocumentInfo FindDocument(ApplicationInfo application)
    {
        // Ordered by CallOrder, ascending, with a retriever lacking the attribute counted as 0.
        // OrderBy is stable, so equal orders keep their registration order; for example, -1 comes
        // before an unmarked retriever, which comes before 10.
        foreach (var retriever in services.GetServices<IDocumentRetreiver>()
                     .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0))
        {
            try
            {
                // A null result passes the application on to the next retriever.
                if (retriever.GetDocument(application) is { } document)
                    return document;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Document retriever {retriever.GetType().Name} failed.", ex);
            }
        }

        // The result is null when no retriever found a document or every one of them failed.
        return null;
    }

    /// <summary>A timeline from a JSON file: {"type": timeline type name, "properties": {name: value}}.</summary>
    public Timeline LoadTimeline(string path)
    {
        // GetProperty throws KeyNotFoundException when "type" or "properties" is absent.
        var json = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        var typeName = json.GetProperty("type").GetString();
        var timeline = services.GetRequiredService<ITimelineFactory>().Create(typeName, typeName);
        // LoadDay and Fetch look up their loader and fetcher by this name, so the type name must
        // also be a registered source type.
        timeline.SourceTypeName = typeName;
        foreach (var property in json.GetProperty("properties").EnumerateObject())
            timeline.Properties[property.Name] = ToValue(property.Value);
        return timeline;
    }

    /// <summary>Loads a day as the day view does: the timeline's activities, or the error its loader reported.</summary>
    public (Activity[] Activities, Exception Error) LoadDay(Timeline timeline, DateTime day)
    {
        // The day runs from midnight plus the shift to the next midnight plus the shift; with a
        // 4-hour shift, that is 04:00 to 04:00 the next day.
        TimeSpan shift = services.GetRequiredService<GlobalAppSettings>().DayStartShift;
        // This blocks the caller until the loader calls back. TrySetResult lets any later callback
        // pass without throwing.
        var loaded = new TaskCompletionSource<(Activity[], Exception)>();
        services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[timeline.SourceTypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
            day.Date + shift,
            day.Date.AddDays(1) + shift,
            (results, error) => loaded.TrySetResult((results?.GetValueOrDefault(timeline)?.Activities, error)));
        return loaded.Task.Result;
    }

    /// <summary>The timeline's activities from the first to the last day, as a report fetches them.</summary>
    public Activity[] Fetch(Timeline timeline, DateTime from, DateTime to) =>
        services.GetRequiredService<SourceTypeRegistry>().ActivityFetchers[timeline.SourceTypeName]
            .Enumerate(timeline, DateTimeHelper.ToDayNumber(from), DateTimeHelper.ToDayNumber(to), "", default)
            .ToArray();

    /// <summary>
    /// Each top-level property becomes one setting. A number outside Int32 throws, as does an array
    /// mixing strings with non-strings.
    /// </summary>
    public static void LoadSettings(GlobalAppSettings settings, string path)
    {
        foreach (var setting in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject())
            settings.Set(setting.Name, ToValue(setting.Value));
    }

    /// <summary>A JSON value as the host keeps it: string, int, bool, string[] or int[].</summary>
    public static object ToValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetInt32(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        JsonValueKind.Array when value.EnumerateArray().Any(v => v.ValueKind == JsonValueKind.String) =>
            value.EnumerateArray().Select(v => v.GetString()).ToArray(),
        JsonValueKind.Array => value.EnumerateArray().Select(v => v.GetInt32()).ToArray(),
        _ => value,
    };

    /// <summary>
    /// The plugins are disposed first. Disposing the provider afterwards disposes the disposable
    /// services it created.
    /// </summary>
    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        services.Dispose();
    }

    /// <summary>
    /// Each call of the returned Func resolves from the root provider, so a transient T gives a new
    /// instance on every call.
    /// </summary>
    private static Func<T> CreateFactory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    /// <summary>
    /// The context is passed only when some public constructor has a PluginContext parameter;
    /// otherwise activation goes ahead with no extra argument.
    /// </summary>
    private static object[] ContextArgument(Type type, PluginContext context) =>
        type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext))) ? [context] : [];

    // A part's WPF views can't load where WPF doesn't run; the host passes them over.
    private static Type[] LoadableTypes(Assembly part)
    {
        try
        {
            return part.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types that failed to load appear as null in ex.Types, and OfType drops them.
            return ex.Types.OfType<Type>().ToArray();
        }
    }
}
