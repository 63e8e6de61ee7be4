/*
 * Registers the Google Calendar plugin with the host when the plugin is constructed, so the work
 * is done by constructor injection alone. The constructor creates one timeline type that allows
 * multiple instances. It then registers a factory for timelines of that type and one for their
 * entities. It also registers a source type with a help topic, and hooks the injected day-view
 * loader, wizard view-model factory and activity fetcher to that source. The source and timeline
 * names are the same string, so each lookup by type name finds these registrations.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.WizardView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	public const string SourceTypeName = "ManicTime/GoogleCalendar";
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";
	private const string PluginNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

	public GoogleCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		GoogleCalendarDayViewLoader loader,
		Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
		GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
	{
		// The name lambda is translated each time it is invoked, not once at startup.
		var timelineType = new TimelineType(
				pluginContext.Spec,
				TimelineTypeName,
				() => translator.GetTranslation(PluginNameKey))
			.WithAllowMultipleInstances(true);

		timelineTypeRegistry.RegisterTimeline(timelineType);

		timelineTypeRegistry.RegisterTimelineFactory(
			TimelineTypeName,
			() => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName,
				timeline => timeline.TimelineType.GetDefaultDisplayName()));

		timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

		sourceTypeRegistry.RegisterSourceType(
			new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameKey))
			.WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

		// Calling the injected Func on every request gives each add-timeline wizard its own view
		// model.
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
			SourceTypeName,
			() => createAddGoogleCalendarTimelineViewModel());

		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
	}
}
