/*
 * Turns the Google Calendar events for a time window into ManicTime activities, one group per
 * calendar. GetEvents waits for the service's event fetch for the given calendars. It builds a
 * group for each returned calendar, then maps that calendar's events to activities in the group.
 * Timed events are clipped to the from–to window. All-day events are filtered against the window's
 * start dates using the configured day-start shift; those kept span the whole window.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
  private readonly GoogleCalendarService googleCalendarService = googleCalendarService;
  private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

  public Activity[] GetEvents(
    string timelineKey,
    Func<Group> createGroup,
    Func<Activity> createActivity,
    string[] calendarIds,
    DateTime from,
    DateTime to)
  {
    // Blocks on the service call's Result, so the caller waits until all calendars have been
    // fetched.
    return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(calendarEventGroup =>
    {
      Group group = createGroup();
      DayStartShift dayStartShift = globalAppSettings.GetSnapshot(null, true).GetDayStartShift();

      // Must run before DisplayName is overwritten, because DisplayKey keeps the name that the
      // factory gave the group.
      group.DisplayKey = group.DisplayName;
      group.DisplayName = calendarEventGroup.Title;
      group.SourceId = calendarEventGroup.Id;
      group.Color = calendarEventGroup.Color;

      return calendarEventGroup.CalendarEvents.Where(calendarEvent =>
      {
        // Every timed event is kept. An all-day event is dropped only when it starts at or before
        // from's start date and ends at or after to's start date.
        if (!calendarEvent.IsAllDay || DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime.DateTime) > from.AsStartDate(dayStartShift) || DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime.DateTime) < to.AsStartDate(dayStartShift))
        {
          return true;
        }

        return false;
      }).Select(calendarEvent =>
      {
        Activity activity = createActivity();

        // Prefixing the group id keeps ids from different calendars distinct, for example group 7
        // and event e1 give "7_e1".
        activity.SourceId = $"{group.GroupId}_{calendarEvent.Id}";
        activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})");

        string dataAsTooltip = calendarEvent.Description;

        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(dataAsTooltip);
        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(dataAsTooltip);
        activity.Group = group;

        // All-day activities cover the entire requested window and are marked active.
        if (calendarEvent.IsAllDay)
        {
          activity.StartTime = from;
          activity.EndTime = to;
          activity.IsActive = true;
          return activity;
        }

        // Clamps to the window: an event from 09:00 to 11:00 with a window from 10:00 to 12:00
        // becomes 10:00 to 11:00.
        activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
        activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;

        return activity;
      });
    }).ToArray();
  }
}
