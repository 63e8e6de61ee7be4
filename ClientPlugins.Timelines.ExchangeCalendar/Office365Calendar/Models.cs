/*
 * These classes are the shapes of the Graph JSON that DataAccessApi reads: calendars, events, the
 * mailbox time zone, and a calendar paired with its items. Properties without a JsonPropertyName
 * attribute match Graph's camel-case names through the case-insensitive web options.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>A Graph calendar.</summary>
public class Office365CalendarData
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>"#rrggbb", or empty where the calendar takes the default colour.</summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

/// <summary>A Graph event.</summary>
public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}

public class DateTimeTimeZone
{
    /// <summary>
    /// Graph sends this without an offset, so it parses with an Unspecified Kind.
    /// CalendarItemService.GetTimes treats it as a time in the calendar's zone.
    /// </summary>
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

/// <summary>The mailbox's time zone setting.</summary>
public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}

/// <summary>
/// Both properties return exactly the values given to the constructor.
/// </summary>
public class CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
{
    public Office365CalendarData CalendarData => calendarData;
    public CalendarItem[] Items => items;
}
