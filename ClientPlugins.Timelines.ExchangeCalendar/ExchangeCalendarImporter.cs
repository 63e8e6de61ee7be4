/*
 * Turns Exchange calendar events into ManicTime activities for a requested time range. The public
 * GetEvents picks a source from the timeline: stored username and password go through the legacy
 * ExchangeCalendarService, otherwise an access token goes through Office365CalendarService. Each
 * path hands its items to a private GetEvents overload. That overload drops all-day events that
 * start on another day, builds display text and groups, and fits times to the range. SetDefault
 * and SetByCalendar fill in groups for the Office 365 path, while the legacy path builds one
 * default group inline.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ManicTime.Office365Calendar.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Throws when the timeline has neither both credential properties nor an access token; the
    /// Office 365 calls block on Result, so the calling thread waits for the network.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // Both Username and Password must be present for the legacy path, so a timeline holding
        // credentials and a token is read with the credentials; the stored password goes through
        // decryptPassword first.
        if (timeline.Properties.TryGetValue("Username", out var username) &&
            timeline.Properties.TryGetValue("Password", out var password))
        {
            // The query window is widened by offsets from NumericTables, while the overloads still
            // bound the activities by from and to.
            var items = ExchangeCalendarService.GetCalendarItems(
                (string)username,
                decryptPassword((string)password),
                from.AddDays(NumericTables.GetDouble(0)),
                to.AddDays(NumericTables.GetDouble(1)));
            return GetEvents(getNewActivity, getNewGroup, [.. items], from, to, dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            var calendarItems = office365CalendarService.GetSelectedCalendarsWithItems(
                from.AddDays(NumericTables.GetDouble(0)),
                to.AddDays(NumericTables.GetDouble(1)),
                timeline).ToArrayAsync().Result;

            var timeZoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;

            // A null or empty SelectedCalendars list puts every calendar into the default group
            // instead of a per-calendar one.
            return GetEvents(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timeZoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        throw new Exception("Invalid Exchange365 timeline");
    }

    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarWithItems[] calendarItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone office365TimezoneSetting,
        bool defaultCalendarSelected)
    {
        var activities = new List<Activity>();

        // FindSystemTimeZoneById throws when this machine does not know the mailbox time zone ID,
        // which fails the whole import.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(office365TimezoneSetting.TimeZone);

        for (var calendarIndex = 0; calendarIndex < calendarItems.Length; calendarIndex++)
        {
            var calendarItem = calendarItems[calendarIndex];

            var calendarName = calendarItem.CalendarData.Name;
            var calendarColor = calendarItem.CalendarData.Color;

            // A new group object is made for each calendar, even in default mode, where all of
            // them get the same name and SourceId.
            var group = defaultCalendarSelected
                ? getNewGroup().SetDefault()
                : getNewGroup().SetByCalendar(calendarName, calendarColor);

            var items = calendarItem.Items;

            for (var eventIndex = 0; eventIndex < items.Length; eventIndex++)
            {
                var item = items[eventIndex];

                // All-day items are kept only when their start equals the day-shifted start of the
                // range, so an all-day event that began on an earlier day is dropped.
                if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                {
                    continue;
                }

                var startEnd = CalendarItemService.GetTimes(
                    item,
                    timeZone,
                    from.GetShiftedTime(dayStartShift),
                    to.GetShiftedTime(dayStartShift));

                // GetTimes returning null means a timed item is skipped; for all-day items its
                // result is not used.
                if (!item.IsAllDay && startEnd == null)
                {
                    continue;
                }

                var activity = getNewActivity();

                activity.SourceId = item.Id;

                // Example: subject "Standup", location "Room 4", categories Blue and Work give
                // "Standup (at Room 4) (category: Blue, Work)".
                activity.DisplayName = item.Subject + 
                    (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" (at {item.Location.DisplayName})") +
                    (item.Categories is { Count: > 0 } ? $" (category: {string.Join(", ", item.Categories)})" : "");

                var detailsText = item.Subject;

                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(detailsText);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(detailsText);
                activity.Group = group;

                // All-day events span the whole requested range and are marked inactive instead of
                // using the event's own times.
                if (item.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = startEnd.StartTime;
                    activity.EndTime = startEnd.EndTime;
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    private static Group SetDefault(this Group group)
    {
        group.DisplayName = ExchangeCalendarLoaderPluginConstants.Name;
        group.SourceId = ExchangeCalendarLoaderPluginConstants.Name;
        group.DisplayKey = group.DisplayName;

        // default color for ManicTime/ExchangeCalendar groups

        group.Color = ColorHelper.RgbValuesToColor(0x00, 0x78, 0xd7);

        return group;
    }

    /// <summary>
    /// SourceId is the calendar name, so two calendars with the same name share a group identity; a
    /// null color falls back to the color SetDefault uses.
    /// </summary>
    private static Group SetByCalendar(this Group group, string name, string color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;

        // if colour is null, set default

        group.Color = color != null
            ? ColorHelper.ToRgb(color)
            : ColorHelper.RgbValuesToColor(0x00, 0x78, 0xd7);

        group.SourceId = name;

        return group;
    }

    /// <summary>
    /// Every legacy item shares the one default group built here, unlike the Office 365 path, which
    /// groups by calendar.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] legacyItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var group = getNewGroup();

        group.DisplayName = ExchangeCalendarLoaderPluginConstants.Name;
        group.SourceId = ExchangeCalendarLoaderPluginConstants.Name;
        
        group.DisplayKey = group.DisplayName;

        // default color for ManicTime/ExchangeCalendar groups

        group.Color = ColorHelper.RgbValuesToColor(0x00, 0x78, 0xd7);

        var activities = new List<Activity>();

        for (var i = 0; i < legacyItems.Length; i++)
        {
            var legacyItem = legacyItems[i];

            // Item start is converted with ToClockLocalTime before the comparison with the shifted
            // range start.
            if (legacyItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != legacyItem.Start.ToClockLocalTime())
            {
                continue;
            }

            var activity = getNewActivity();

            activity.SourceId = legacyItem.ItemId.Id;
            activity.DisplayName = legacyItem.Subject +
                (string.IsNullOrEmpty(legacyItem.Location) ? "" : $" (at {legacyItem.Location})") +
                (legacyItem.Categories != null && legacyItem.Categories.Length > 0 ? $" (category: {string.Join(", ", legacyItem.Categories)})" : "");

            var text = legacyItem.Subject;

            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(text);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(text);
            activity.Group = group;


            if (legacyItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Timed events are clipped to the unshifted range: with from at 08:00, to at 17:00
                // and an event from 07:30 to 09:00, the result runs from 08:00 to 09:00.
                activity.StartTime = from > legacyItem.Start.ToClockLocalTime() ? from : legacyItem.Start.ToClockLocalTime();
                activity.EndTime = to < legacyItem.End.ToClockLocalTime() ? to : legacyItem.End.ToClockLocalTime();
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
