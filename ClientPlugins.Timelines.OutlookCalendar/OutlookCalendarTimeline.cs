/*
 * Timeline subclass that keeps its selected calendars and category flag in the base Properties
 * dictionary, so they are stored with the timeline's other properties.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public OutlookCalendarTimeline(
            TimelineType timelineType,
            string typeName, 
            string genericTypeName, 
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public List<OutlookCalendar> OutlookCalendars
        {
            // When the lookup yields null, an empty list is created and stored through the setter,
            // so later reads return that same instance and edits to it persist.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ?? (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        public bool UseCategories
        {
            // Defaults to true and stores that default; a stored false is kept because ?? replaces
            // only null.
            get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? (UseCategories = true);
            set => Properties[nameof(UseCategories)] = value;
        }
    }
}
