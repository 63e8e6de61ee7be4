// Stand-in for the host application's timeline API: timeline and source types, their registries and
// factories, activities and groups, the day view's loaders and the reports' fetchers.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Exceptions;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(object spec, string typeName, Func<string> getDisplayName)
    {
        public object Spec => spec;
        public string TypeName => typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public abstract class Timeline(
        TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        private string _displayName;

        public TimelineType TimelineType => timelineType;
        public string TypeName => typeName;
        public ConcurrentDictionary<string, object> Properties { get; } = new();
        public string DisplayName { get => _displayName ?? getDefaultDisplayName(this); set => _displayName = value; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public long Timestamp { get; set; }

        public T GetPropertyValueOrDefault<T>(string name) =>
            Properties.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Client.Main.Timelines
{
    /// <summary>Keeps the registered timeline types and creates timelines and their activities by type name.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> _entityFactories = new();

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) =>
            _timelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> createActivity) =>
            _entityFactories[typeName] = createActivity;

        public Timeline Create(string typeName, string genericTypeName) =>
            _timelineFactories.TryGetValue(typeName, out var create) ? create() : throw new TimelineTypeNotFoundException(typeName);

        public T Create<T>(Timeline timeline) where T : class, new() =>
            _entityFactories.TryGetValue(timeline.TypeName, out var create) && create() is T entity ? entity : new T();
    }
}

namespace Finkit.ManicTime.Shared.Exceptions
{
    public class TimelineTypeNotFoundException(string typeName)
        : Exception($"No timeline type is registered as \"{typeName}\".");
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType(string name, Func<string> getDisplayName, int order = 0)
    {
        public string Name => name;
        public int Order => order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public string GetDisplayName() => getDisplayName();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    /// <summary>Keeps each source type with its day view loader, activity fetcher and add-timeline wizard.</summary>
    public class SourceTypeRegistry : Client.Views.WizardView.ISourceTypeRegistry
    {
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(
            string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            AddTimelineViewModelFactories[sourceTypeName] = createViewModel;
    }
}

namespace Finkit.ManicTime.Client.Views.WizardView
{
    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(Client.ActivityTimelines.SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public Group Group { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public Guid GroupId { get; } = Guid.NewGuid();
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities => activities;
        public Folder[] Folders => folders;
        public object Timestamp => timestamp;
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>How a report's query treats nodes it doesn't name; the stand-in knows no query language.</summary>
    public enum DefaultNodeBehavior
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <param name="startDate">First day, as a day number (see WindowsDayStartShiftHelper).</param>
        /// <param name="endDate">Last day, as a day number.</param>
        IEnumerable<Activity> Enumerate(
            Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's persisted-queries client.</summary>
    public interface IPersistedQueriesClient
    {
    }

    public class PersistedQueriesClient : IPersistedQueriesClient
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; this stand-in stamps each save.</summary>
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref _lastTimestamp);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    public static class SpecificationKeys
    {
        public const string ManicTime_Plugin_Timeline_DefaultDisplayName_ExchangeCalendar =
            "Plugin.Timeline.DefaultDisplayName.ExchangeCalendar";
    }

    public static class SpecKeys
    {
        public const string ManicTime_Plugin_ExchangeCalendar_Description_Spec = "Plugin.ExchangeCalendar.Description";
    }
}
