/*
 * Registers everything the Outlook calendar source needs with the host registries, all inside the
 * constructor, from injected services. The timeline and source type names share one string value,
 * so the timeline registrations and the source registrations are keyed on the same name. Display
 * names are supplied as translator lambdas, so the translation is looked up when the name is
 * requested rather than at registration.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Timelines;
using Finkit.ManicTime.Client.Views.WizardView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string TranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so several Outlook calendar timelines can exist side
            // by side.
            var timelineType = new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(TranslationKey))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each factory call builds a fresh timeline, passing the shared name as both type and
            // generic type name; its default display name comes from the timeline type's
            // translated name.
            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Entities created for this timeline type are single-group activities.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation(TranslationKey))
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

            // The lambda defers to the injected Func on each call, so every add-timeline wizard
            // gets its own view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                SourceTypeName,
                () => createAddOutlookCalendarSourceTimelineViewModel());

            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        }
    }
}
