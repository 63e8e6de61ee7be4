using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Services;

public static class CalendarItemService
{
    /// <summary>The item's start and end, given in the calendar's time zone, as local times clipped to
    /// from..to; null where the item does not overlap from..to.</summary>
    public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, timeZone, TimeZoneInfo.Local);
        var end = TimeZoneInfo.ConvertTime(item.End.DateTime, timeZone, TimeZoneInfo.Local);
        if (start >= to || end <= from)
        {
            return null;
        }

        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }
}

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
