/*
 * Reads calendar entries from Outlook through late-bound COM calls and turns them into Activity
 * objects for a given time window. GetEvents attaches to Outlook, or starts it, and loads its
 * categories into an OutlookGroups list. For each requested calendar it filters items with a
 * Restrict query, walks them with GetFirst/GetNext, clips each event to the window and assigns it
 * a group, either by category or by subject. GetAllCalendarFolders walks the folder tree through
 * ExpandFolder to list calendar folders with slash-joined paths and entry IDs. Every call goes
 * through InvokeMember, and COM objects are released once each is finished with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared.DayStartShifting;
using System.Reflection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns one Activity per matching item across all listed calendars, in calendar-list order
    /// and then Outlook's item order. getNewGroup and getNewActivity are factories called once for
    /// each new group or activity. useCategories chooses between Outlook categories and
    /// subject-based groups.
    /// </summary>
    public static Activity[] GetEvents(
        List<OutlookCalendar> outlookCalendars,
        bool useCategories,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        object outlook = null;
        try
        {
            try
            {
                try
                {
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException ex)
                {
                    // A FileNotFoundException whose message mentions 365 is logged and the lookup
                    // is retried once. Any other FileNotFoundException propagates to the caller.
                    if (!ex.Message.Contains("365"))
                    {
                        throw;
                    }

                    ApplicationLog.WriteError(ex);

                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException ex)
            {
                // A COMException from either lookup attempt lands here, and a new Outlook instance
                // is created from its ProgID instead.
                ApplicationLog.WriteError(ex);
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            }

            var session = InvokeMember(outlook, "Session", BindingFlags.GetProperty);
            var activities = new List<Activity>();
            var outlookGroups = new OutlookGroups();
            var nameSpace = InvokeMember(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

            // Get categories!
            try
            {
                // Reading categories is optional: a COMException leaves outlookGroups empty or
                // partly filled, and import continues. Each category group uses its name as
                // DisplayName, DisplayKey and SourceId, so GetGroup can later find it by name.
                var categories = (IEnumerable)InvokeMember(nameSpace, "Categories", BindingFlags.GetProperty);
                foreach (var category in categories)
                {
                    var group = getNewGroup();
                    group.DisplayName = InvokeMember(category, "Name", BindingFlags.GetProperty).ToString();
                    group.DisplayKey = group.DisplayName;
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(category, "Color", BindingFlags.GetProperty));
                    group.SourceId = group.DisplayName;
                    outlookGroups.Add(group);
                }

                Marshal.ReleaseComObject(categories);
            }
            catch (COMException)
            {
                // ignore
            }

            // This Outlook-side filter keeps items that start on or before `to` and end on or
            // after `from`. The "g" format is the current culture's short date and time, which
            // drops seconds, so the exact per-item check below still applies.
            var restrict = "[Start] <= \"" + to.ToString("g") + "\" AND [End] >= \"" + from.ToString("g") + "\"";

            foreach (var outlookCalendar in outlookCalendars)
            {
                object calendar;
                // A calendar without an ID uses the namespace's default folder for the value 9;
                // otherwise the folder is looked up by entry ID through the session.
                if (outlookCalendar.OutlookCalendarId == null)
                {
                    calendar = InvokeMember(nameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                }
                else
                {
                    calendar = InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                }

                object calendarItems = InvokeMember(calendar, "Items", BindingFlags.InvokeMethod);
                // Both settings are applied to the items collection before Restrict builds the
                // filtered collection from it. Setting IncludeRecurrences makes recurring series
                // appear as individual occurrences.
                InvokeMember(calendarItems, StringTable.GetString(21723), BindingFlags.InvokeMethod, StringTable.GetString(21696), false);
                InvokeMember(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
                var outlookCalendarItems = InvokeMember(calendarItems, "Restrict", BindingFlags.InvokeMethod, restrict);

                // Each calendar gets its own fallback group carrying the calendar's color and ID.
                // SetDefaultGroup replaces the previous calendar's default, so GetGroup falls back
                // to the calendar being read.
                var outlookGroup = getNewGroup();
                outlookGroup.Color = outlookCalendar.Color;
                outlookGroup.SourceId = outlookCalendar.OutlookCalendarId;
                outlookGroups.SetDefaultGroup(outlookGroup);
                outlookGroup.DisplayName = outlookCalendar.Name;
                outlookGroup.DisplayKey = outlookGroup.DisplayName;

                var outlookCalendarItem = InvokeMember(outlookCalendarItems, "GetFirst", BindingFlags.InvokeMethod);

                // Subject groups are cached per calendar and keyed by the lower-cased subject. For
                // example, "Standup" and "standup" share one group, named after whichever came
                // first, while the same subject in another calendar gets a separate group.
                var groupForSourceId = new Dictionary<string, Group>();

                while (outlookCalendarItem is not null)
                {
                    var eventStart = (DateTime)InvokeMember(outlookCalendarItem, "Start", BindingFlags.GetProperty);
                    var eventEnd = (DateTime)InvokeMember(outlookCalendarItem, "End", BindingFlags.GetProperty);
                    var isEventAllDay = (bool)InvokeMember(outlookCalendarItem, "AllDayEvent", BindingFlags.GetProperty);

                    // A timed event is kept when it overlaps the window and has positive length,
                    // so start == end drops it. An all-day event is kept when its start, converted
                    // by FromUnshiftedDateTime, is no later than the window's start date under
                    // dayStartShift.
                    if ((!isEventAllDay && eventStart <= to && eventEnd >= from && eventStart < eventEnd) ||
                        (isEventAllDay && DateTimeHelper.FromUnshiftedDateTime(eventStart) <= from.AsStartDate(dayStartShift)))
                    {
                        var eventSummary = InvokeMember(outlookCalendarItem, "Subject", BindingFlags.GetProperty).ToString();
                        var location = InvokeMember(outlookCalendarItem, "Location", BindingFlags.GetProperty).ToString();
                        var displayNameSuffix = InvokeMember(outlookCalendarItem, StringTable.GetString(21519), BindingFlags.GetProperty).ToString();
                        var sourceId = InvokeMember(outlookCalendarItem, StringTable.GetString(21511), BindingFlags.GetProperty).ToString();
                        var eventDescription = InvokeMember(outlookCalendarItem, "Body", BindingFlags.GetProperty).ToString();

                        var activity = getNewActivity();
                        activity.SourceId = sourceId;

                        // For example, subject "Review" with suffix "Room 2" becomes "Review [Room
                        // 2]"; an empty suffix adds nothing.
                        activity.DisplayName = eventSummary + (!String.IsNullOrEmpty(displayNameSuffix) ? (" [" + displayNameSuffix + "]") : "");

                        var categoriesItem = InvokeMember(outlookCalendarItem, "Categories", BindingFlags.GetProperty).ToString();

                        if (useCategories)
                        {
                            // Only the first listed category picks the group; unknown or empty
                            // categories fall back to this calendar's default.
                            activity.Group = outlookGroups.GetGroup(categoriesItem);
                        }
                        else
                        {
                            var selectedCategoryName = eventSummary;

                            if (!groupForSourceId.ContainsKey(selectedCategoryName.ToLower()))
                            {
                                var categoryGroup = getNewGroup();
                                categoryGroup.DisplayName = selectedCategoryName;
                                categoryGroup.DisplayKey = categoryGroup.DisplayName;
                                categoryGroup.Color = RandomColorGenerator.GetRandomColor(selectedCategoryName);
                                categoryGroup.SourceId = selectedCategoryName;
                                groupForSourceId.Add(selectedCategoryName.ToLower(), categoryGroup);
                            }

                            activity.Group = groupForSourceId[selectedCategoryName.ToLower()];
                        }

                        // Location and body together give "Location: X", a newline, then the body.
                        // Location alone gives "Location: X", body alone gives the body, and
                        // neither gives an empty string.
                        string tooltipDescription = "";
                        if (!String.IsNullOrEmpty(location) || !String.IsNullOrEmpty(eventDescription))
                        {
                            if (!String.IsNullOrEmpty(location))
                            {
                                if (!String.IsNullOrEmpty(eventDescription))
                                {
                                    tooltipDescription = "Location: " + location + Environment.NewLine + eventDescription;
                                }
                                else
                                {
                                    tooltipDescription = "Location: " + location;
                                }
                            }
                            else
                            {
                                tooltipDescription = eventDescription;
                            }
                        }

                        activity.TooltipDescription = tooltipDescription;

                        // The combined text feeds both formatters, and the formatted tooltip
                        // replaces the raw one set just above.
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);
                        if (isEventAllDay)
                        {
                            // An all-day event covers the whole requested window and is marked
                            // inactive, regardless of its own dates.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the window. For example, an event from
                            // 09:00 to 11:00 with from = 10:00 and to = 12:00 becomes 10:00 to
                            // 11:00.
                            activity.StartTime = new DateTimeOffset((from > eventStart ? from : eventStart));
                            activity.EndTime = new DateTimeOffset((to < eventEnd ? to : eventEnd));
                        }

                        activities.Add(activity);
                    }

                    // Every item is released before the next one is fetched, whether or not it
                    // produced an activity.
                    Marshal.ReleaseComObject(outlookCalendarItem);
                    outlookCalendarItem = InvokeMember(outlookCalendarItems, "GetNext", BindingFlags.InvokeMethod);
                }

                // The collection and folder are released per calendar. The restricted collection
                // is not released here.
                Marshal.ReleaseComObject(calendarItems);
                Marshal.ReleaseComObject(calendar);
            }

            Marshal.ReleaseComObject(nameSpace);
            Marshal.ReleaseComObject(session);

            return activities.ToArray();
        }
        finally
        {
            if (outlook is not null)
            {
                Marshal.ReleaseComObject(outlook);
            }
        }
    }

    /// <summary>
    /// Always creates an Outlook instance from the ProgID, unlike GetEvents, which tries a running
    /// one first. It throws InvalidOperationException when the ProgID is not registered.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object outlook = null;
        object session;
        object folders;

        try
        {
            var outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                throw new InvalidOperationException(StringTable.GetString(21013));
            }

            outlook = Activator.CreateInstance(outlookType);

            session = InvokeMember(outlook, StringTable.GetString(21116), BindingFlags.GetProperty);
            folders = InvokeMember(session, "Folders", BindingFlags.GetProperty);

            var calendarFolders = new List<OutlookCalendarFolder>();
            // The walk starts at level 0 with an empty path, so top-level folder names appear
            // without a leading slash.
            ExpandFolder(calendarFolders, "", folders, 0);
            Marshal.ReleaseComObject(session);
            Marshal.ReleaseComObject(folders);

            return calendarFolders;
        }
        finally
        {
            if (outlook != null)
            {
                Marshal.ReleaseComObject(outlook);
            }
        }
    }

    /// <summary>
    /// Walks the tree depth-first and appends every folder whose DefaultItemType is 1, named by its
    /// ancestors' names joined with "/". Matching folders are always descended into, but other
    /// folders only at levels 0 and 1. For example, a top-level "Mailbox" containing "Calendar"
    /// yields "Mailbox/Calendar".
    /// </summary>
    private static void ExpandFolder(List<OutlookCalendarFolder> outlookCalendarFolders, string folderPath, object folders, int level)
    {
        var fld = InvokeMember(folders, "GetFirst", BindingFlags.InvokeMethod);
        while (fld is not null)
        {
            // An error on one folder is logged and skipped; the finally block still releases it
            // and moves to the next sibling.
            try
            {
                var folderType = (int)InvokeMember(fld, "DefaultItemType", BindingFlags.GetProperty);
                var name = InvokeMember(fld, "Name", BindingFlags.GetProperty);
                if (folderType == 1)
                {
                    var entryId = InvokeMember(fld, "EntryID", BindingFlags.GetProperty);

                    outlookCalendarFolders.Add(new OutlookCalendarFolder
                    {
                        /* only include parent name if there is a parent */
                        Name = string.IsNullOrEmpty(folderPath) ? name.ToString() : folderPath + "/" + (name is not null ? name.ToString() : null),
                        Id = entryId.ToString()
                    });
                }

                var subFolders = InvokeMember(fld, "Folders", BindingFlags.GetProperty);
                if (folderType == 1 || level <= 1)
                {
                    ExpandFolder(outlookCalendarFolders,
                        string.IsNullOrEmpty(folderPath) ? name.ToString() : folderPath + "/" + (name is not null ? name.ToString() : null),
                        subFolders, level + 1);
                }

                Marshal.ReleaseComObject(subFolders);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                Marshal.ReleaseComObject(fld);
                fld = InvokeMember(folders, "GetNext", BindingFlags.InvokeMethod);
            }
        }
    }

    /// <summary>
    /// Uses reflection on the COM object's runtime type, so member names and argument types are
    /// resolved only at call time, and a mismatch throws then.
    /// </summary>
    private static object InvokeMember(object objectToInvoke, string member, BindingFlags bindingFlags, params object[] args)
    {
        return objectToInvoke.GetType().InvokeMember(member, bindingFlags, null, objectToInvoke, args);
    }
}
