/*
 * Runs the Google Calendar timeline in a TestHost against the stub's Google endpoints. Each test
 * saves an access token where the plug-in's Google auth store looks for it, then checks the day
 * view, the report fetch, a refused token and the plug-in's registrations.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common.Core;
using Microsoft.Extensions.DependencyInjection;

public class GoogleCalendarTests
{
    private static readonly DateTime Day = new(2026, 12, 18);

    /// <summary>A timeline whose token the part saved at sign-in, as its FileDataStore keeps it.</summary>
    private static GoogleCalendarTimeline Timeline(TestHost test, string accessToken)
    {
        var timeline = (GoogleCalendarTimeline)test.Host.Services.GetRequiredService<ITimelineFactory>()
            .Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarService.ProtocolName);
        timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
        timeline.TimelineKey = Guid.NewGuid().ToString();
        timeline.CalendarsToShow = ["team@example.org", "private"];
        // The file is named the way Google's FileDataStore names files, the type's full name then
        // the key, so it is found for this timeline. An expires_in of 315360000 s is 3650 days,
        // counted from Issued set to now.
        File.WriteAllText(
            Path.Combine(test.ContentDir("ClientPlugins.Timelines.GoogleCalendar"), $"Google.Apis.Auth.OAuth2.Responses.TokenResponse-{timeline.TimelineKey}"),
            $$"""{"access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 315360000, "Issued": "{{DateTime.Now:s}}", "IssuedUtc": "{{DateTime.UtcNow:s}}Z"}""");
        return timeline;
    }

    [Fact]
    public void DayViewShowsTheTimelinesCalendars()
    {
        using var test = new TestHost();

        // Events come from both listed calendars, each with its calendar's name and colour; the
        // location is shown in parentheses after the title.
        Assert.Equal(
        [
            "18 13:00-18 14:00 Planning (Lab) / Team ac725e",
            "18 00:00-19 00:00 Party / Team ac725e",
            "18 07:00-18 08:00 Gym / Private 16a765",
        ], TestHost.Lines(test.Host.LoadDay(Timeline(test, "google-token"), Day).Activities));
    }

    [Fact]
    public void ReportFetchesEachDay()
    {
        using var test = new TestHost();

        // The report adds the next day's Retro, so the end day is fetched too, and its lines come
        // in a different order from the day view's.
        Assert.Equal(
        [
            "19 09:00-19 10:00 Retro / Team ac725e",
            "18 00:00-19 00:00 Party / Team ac725e",
            "18 13:00-18 14:00 Planning (Lab) / Team ac725e",
            "18 07:00-18 08:00 Gym / Private 16a765",
        ], TestHost.Lines(test.Host.Fetch(Timeline(test, "google-token"), Day, Day.AddDays(1))));
    }

    [Fact]
    public void TokenThatTheServerRefusesArrivesAsTheLoadError()
    {
        using var test = new TestHost();

        var (activities, error) = test.Host.LoadDay(Timeline(test, "refused"), Day);

        Assert.Null(activities);
        // The refused token gets the stub's 401, which the test expects in the innermost
        // exception's message.
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void PluginRegistersItsTimelineUnderTheNamesTheWizardUses()
    {
        using var test = new TestHost();
        var sources = test.Host.Services.GetRequiredService<SourceTypeRegistry>();

        Assert.True(sources.SourceTypes.ContainsKey(GoogleCalendarPlugin.SourceTypeName));
        Assert.IsType<GoogleCalendarDayViewLoader>(sources.DayViewLoaders[GoogleCalendarPlugin.SourceTypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(sources.ActivityFetchers[GoogleCalendarPlugin.SourceTypeName]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(sources.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]());
    }
}
