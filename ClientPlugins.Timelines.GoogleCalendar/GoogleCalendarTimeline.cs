/*
 * Keeps a group colour, a timeline key and the list of calendars to show as named entries in the
 * inherited Properties bag. Each property reads its entry back through GetPropertyValueOrDefault
 * and writes by key, so these values travel with the timeline's other properties.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>("pr_group_color"); }
            set { Properties["pr_group_color"] = value; }
        }

        public string TimelineKey
        {
            get { return GetPropertyValueOrDefault<string>("pr_timeline_key"); }
            set { Properties["pr_timeline_key"] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>("pr_calendar_to_show"); }
            set { Properties["pr_calendar_to_show"] = value; }
        }

        /// <summary>
        /// Adds no state of its own; every argument goes unchanged to the Timeline base
        /// constructor.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) :
            base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        { }
    }
}
