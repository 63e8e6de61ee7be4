/*
 * Registers the Exchange calendar integration with the host when the plugin is constructed. The
 * constructor builds one timeline type that allows multiple instances. It registers that type with
 * a factory for new ExchangeCalendarTimeline objects and an entity factory that yields
 * SingleGroupActivity. It then registers a source type and attaches the day view loader, the
 * add-timeline view model factory and the activity fetcher to it. The timeline and source
 * registrations use two constants that hold the same string.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.WizardView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Translation key for the plugin name, used for both the timeline type label and the source
    /// type label.
    /// </summary>
    private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";
    public const string UniqueName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // Exchange365 timelines

        var timelineTypeExchangeCalendar = new TimelineType(
                pluginContext.Spec,
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineTypeExchangeCalendar);

        // Each new timeline gets the shared type object and takes its default display name from
        // that type.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () =>
            {
                return new ExchangeCalendarTimeline(timelineTypeExchangeCalendar,
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    SpecificationKeys.ManicTime_Plugin_Timeline_DefaultDisplayName_ExchangeCalendar,
                    timeline =>
                    timeline.TimelineType.GetDefaultDisplayName());
            });

        // Entities loaded for these timelines are created as SingleGroupActivity, each belonging
        // to one group.
        timelineTypeRegistry.RegisterTimelineEntityFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new SingleGroupActivity());

        // Exchange365 source

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => translator.GetTranslation(NameTranslationKey),
                NumericTables.GetInt(7))
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Resources/ExchangeCalendarIcon32.png")
            .WithGetDescription(() => translator.GetTranslation(SpecKeys.ManicTime_Plugin_ExchangeCalendar_Description_Spec)));

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);

        // The lambda calls the injected factory on every request, so each add-timeline wizard gets
        // a new view model.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            () => createAddExchangeCalendarSourceTimelineViewModel());

        // The fetcher and day view loader are looked up by the source type name, so it must match
        // what the source type above registered.
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
    }
}
