/*
 * Runs the Exchange calendar timeline in a TestHost against the stub servers. Office365 timelines
 * carry a Graph token in their properties; the others carry a user name and password for EWS. The
 * tests check the day view, the report fetch, how a refused login reaches the caller, and that the
 * plug-in registers its loader, fetcher and wizard view model under UniqueName.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

public class ExchangeCalendarTests
{
    private static readonly DateTime Day = new(2026, 12, 18);

    /// <summary>
    /// Builds the timeline through the host's factory, then sets SourceTypeName to the name the
    /// registry uses and fills Properties by name.
    /// </summary>
    private static ExchangeCalendarTimeline Timeline(TestHost test, params (string Name, object Value)[] properties)
    {
        var timeline = (ExchangeCalendarTimeline)test.Host.Services.GetRequiredService<ITimelineFactory>()
            .Create(ExchangeCalendarPlugin.UniqueName, ExchangeCalendarPlugin.UniqueName);
        timeline.SourceTypeName = ExchangeCalendarPlugin.UniqueName;
        foreach (var (name, value) in properties)
            timeline.Properties[name] = value;
        return timeline;
    }

    /// <summary>
    /// Supplies the token and its expiry in the form the properties hold them. The expiry lies far
    /// ahead and the token cache is empty.
    /// </summary>
    private static ExchangeCalendarTimeline Office365(TestHost test, params string[] selectedCalendars) =>
        Timeline(test, ("AccessToken", "graph-token"), ("ValidUntilUtc", "2099-01-01T00:00:00Z"),
            ("SerializedTokenCache", new int[0]), ("SelectedCalendars", selectedCalendars));

    [Fact]
    public async Task Office365DayViewShowsEachTimelinesSelectedCalendarsElseTheDefaultOne()
    {
        using var test = new TestHost();
        var home = Office365(test, "home");
        var byDefault = Office365(test);
        var loaded = new TaskCompletionSource<Dictionary<Timeline, DayViewLoadResult>>();

        // The day view loads every timeline of the source type in one call.
        test.Host.Services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[ExchangeCalendarPlugin.UniqueName].BeginLoad(
            new() { [home] = null, [byDefault] = null }, Day, Day.AddDays(1),
            (results, error) => { if (error != null) loaded.SetException(error); else loaded.SetResult(results); });
        // The callback gets either results or an error, and the TaskCompletionSource turns that
        // into an awaited result or a thrown exception.
        var results = await loaded.Task;

        // The timeline with a selected calendar gets only that calendar's events. The one with
        // none selected falls back to the default calendar.
        Assert.Equal(["18 15:00-18 16:00 Dentist / Home cc3333"], TestHost.Lines(results[home].Activities));
        Assert.Equal(
        [
            "18 23:00-19 00:00 Late call / Exchange Calendar 0078d7",
            "18 00:00-19 00:00 Holiday / Exchange Calendar 0078d7 inactive",
            "18 09:00-18 09:30 Standup (at Room 1) (category: Team) / Exchange Calendar 0078d7",
        ], TestHost.Lines(results[byDefault].Activities));
    }

    [Fact]
    public void Office365ReportFetchesEachDay()
    {
        using var test = new TestHost();

        // The expected lines include the next day's events, so the fetch covers the end day as
        // well. The late call appears once for each day it touches, split at midnight. The first
        // day has three events, and the stub serves two per page, so all three arrive only if
        // nextLink is followed.
        Assert.Equal(
        [
            "19 10:00-19 11:00 Review / Work 3366cc",
            "19 00:00-19 01:00 Late call / Work 3366cc",
            "18 23:00-19 00:00 Late call / Work 3366cc",
            "18 00:00-19 00:00 Holiday / Work 3366cc inactive",
            "18 09:00-18 09:30 Standup (at Room 1) (category: Team) / Work 3366cc",
        ], TestHost.Lines(test.Host.Fetch(Office365(test, "work"), Day, Day.AddDays(1))));
    }

    [Fact]
    public void Office365TokenThatTheServerRefusesArrivesAsTheLoadError()
    {
        using var test = new TestHost();
        var timeline = Office365(test, "work");
        timeline.AccessToken = "refused";

        var (activities, error) = test.Host.LoadDay(timeline, Day);

        Assert.Null(activities);
        // GetBaseException reaches the innermost exception, whose message the test expects to
        // carry the status code.
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void LegacyAccountDayViewAndAWrongPassword()
    {
        using var test = new TestHost();

        Assert.Equal(
        [
            "18 00:00-19 00:00 Offsite / Exchange Calendar 0078d7 inactive",
            "18 10:00-18 11:00 Budget (at Hall) (category: Finance) / Exchange Calendar 0078d7",
        ], TestHost.Lines(test.Host.LoadDay(Timeline(test, ("Username", "legacy@example.org"), ("Password", "legacy-secret")), Day).Activities));

        var (activities, error) = test.Host.LoadDay(Timeline(test, ("Username", "legacy@example.org"), ("Password", "wrong")), Day);
        Assert.Null(activities);
        // Here the test reads the top-level message, unlike the Office365 case.
        Assert.Contains("unauthorized", error.Message);
    }

    [Fact]
    public void PluginRegistersItsTimelineUnderTheNamesTheWizardUses()
    {
        using var test = new TestHost();
        var sources = test.Host.Services.GetRequiredService<SourceTypeRegistry>();

        Assert.Equal(ExchangeCalendarPlugin.UniqueName, Office365(test).TypeName);
        Assert.True(sources.SourceTypes.ContainsKey(ExchangeCalendarPlugin.UniqueName));
        Assert.IsType<ExchangeCalendarDayViewLoader>(sources.DayViewLoaders[ExchangeCalendarPlugin.UniqueName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(sources.ActivityFetchers[ExchangeCalendarPlugin.UniqueName]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(sources.AddTimelineViewModelFactories[ExchangeCalendarPlugin.UniqueName]());
    }
}
