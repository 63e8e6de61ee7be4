using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarActivityFetcher
{
    /// <summary>The timeline's activities day by day, from the last day to the first.</summary>
    private IEnumerable<Activity> GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        int startDate,
        int endDate,
        DayStartShift dayStartShift)
    {
        if (timeline.AccessToken != null)
        {
            this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        }

        for (var date = endDate; date >= startDate; date--)
        {
            // The importer shifts the day's midnight by the day-start shift itself.
            var day = date.AsStartDateTime(TimeSpan.Zero);
            foreach (var activity in ExchangeCalendarImporter.GetEvents(timeline, getNewGroup, getNewActivity,
                         day, day.AddDays(1), this.office365CalendarService, password => password, dayStartShift))
            {
                yield return activity;
            }
        }
    }
}
