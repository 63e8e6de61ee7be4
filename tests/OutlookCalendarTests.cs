/*
 * Checks the OutlookCalendar plug-in's registrations, that its day view reports a failure through
 * the load callback when the COM side is absent, and how OutlookGroups picks a group from a
 * category list.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.Extensions.DependencyInjection;

public class OutlookCalendarTests
{
    [Fact]
    public void PluginRegistersItsTimelineUnderTheNamesTheWizardUses()
    {
        using var test = new TestHost();
        var sources = test.Host.Services.GetRequiredService<SourceTypeRegistry>();

        // The factory must give the plug-in's own timeline type for its type name.
        Assert.IsType<OutlookCalendarTimeline>(test.Host.Services.GetRequiredService<ITimelineFactory>()
            .Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName));
        Assert.True(sources.SourceTypes.ContainsKey(OutlookCalendarPlugin.SourceTypeName));
        Assert.IsType<OutlookCalendarDayViewLoader>(sources.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(sources.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[OutlookCalendarPlugin.SourceTypeName]());
    }

    [Fact]
    public void DayViewReportsTheMissingComThroughItsCallback()
    {
        using var test = new TestHost();
        var timeline = test.Host.Services.GetRequiredService<ITimelineFactory>()
            .Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
        timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;

        // The error arrives in LoadDay's result rather than being thrown.
        var (activities, error) = test.Host.LoadDay(timeline, new DateTime(2026, 12, 18));

        Assert.Null(activities);
        Assert.NotNull(error);
    }

    [Fact]
    public void GroupsTakeTheFirstListedCategoryElseTheDefault()
    {
        var groups = new OutlookGroups();
        // With no groups and no default, GetGroup throws.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var firstDefault = new Group { DisplayName = "Calendar" };
        var secondDefault = new Group { DisplayName = "Shared calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(firstDefault);
        // A second SetDefaultGroup replaces the first default, as the enumeration below shows.
        groups.SetDefaultGroup(secondDefault);

        Assert.Equal([work, secondDefault], groups);
        // Only the first category of a comma-separated list counts. "Work, Travel" gives work,
        // while "Travel, Work" finds no Travel group and gets the default, as does an empty
        // string.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(secondDefault, groups.GetGroup("Travel, Work"));
        Assert.Same(secondDefault, groups.GetGroup(""));
    }
}
