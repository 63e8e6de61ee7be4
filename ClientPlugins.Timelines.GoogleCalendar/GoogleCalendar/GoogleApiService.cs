using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>Reads calendars through the Google Calendar v3 API.</summary>
public static class GoogleApiService
{
    public const string ApplicationName = "ClientPlugins.Timelines.GoogleCalendar";

    public static Task<CalendarList> GetCalendarListAsync(CalendarService service) =>
        service.CalendarList.List().ExecuteAsync();

    /// <summary>The calendar colours, by colour id.</summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    /// <summary>One group per calendar, named and coloured after it, with its events in from..to, each
    /// occurrence of a recurring event apart.</summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(
        CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                events.AddRange(page.Items.Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);

            groups.Add(new CalendarEventGroup
            {
                Id = calendarId,
                Title = calendar.Summary,
                Color = ColorHelper.ToRgb(calendar.ColorId != null && colors.TryGetValue(calendar.ColorId, out var color)
                    ? color.Background
                    : calendar.BackgroundColor),
                CalendarEvents = events.ToArray(),
            });
        }

        return groups.ToArray();
    }

    private static CalendarEvent ToCalendarEvent(Event calendarEvent) => new()
    {
        Id = calendarEvent.Id,
        Summary = calendarEvent.Summary,
        Location = calendarEvent.Location,
        Description = calendarEvent.Description,
        IsAllDay = calendarEvent.Start.Date != null,
        StartTime = calendarEvent.Start.DateTime ?? ParseDate(calendarEvent.Start.Date),
        // Google ends an all-day event at the day after it (exclusive); it is kept as its last day.
        EndTime = calendarEvent.End.DateTime ?? ParseDate(calendarEvent.End.Date).AddDays(-1),
    };

    private static DateTime ParseDate(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>A calendar's events.</summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }

    /// <summary>0xRRGGBB.</summary>
    public int Color { get; set; }

    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }

    /// <summary>Local time; an all-day event's first day.</summary>
    public DateTimeOffset StartTime { get; set; }

    /// <summary>Local time; an all-day event's last day.</summary>
    public DateTimeOffset EndTime { get; set; }
}
