/*
 * Supplies Outlook calendar events as activities for a timeline, one day at a time from the last
 * requested day back to the first. For each day, the shared importer is asked for events between
 * that day's start and end, adjusted by the configured day-start shift. Groups and activities are
 * created through the entity factory and tied to the timeline. Activities come out newest first
 * overall, because days run backward and each day's events are sorted by descending end time.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly GlobalAppSettings m_globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            m_timelineEntityFactory = timelineEntityFactory;
            m_globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The iterator is lazy, so the snapshot is read on the first MoveNext rather than at
            // call time. The same shift then applies to every day.
            var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();
            // Runs from endDate down to startDate, both included; for example, 5 to 7 gives days
            // 7, 6 and 5. If startDate is greater than endDate, nothing is yielded.
            for (var date = endDate; date >= startDate; date--)
            {
                var outlookTimeline = (OutlookCalendarTimeline)timeline;

                var outlookEvents = OutlookCalendarImporter.GetEvents(
                    outlookTimeline.OutlookCalendars,
                    outlookTimeline.UseCategories,
                    () =>
                        m_timelineEntityFactory.Create<Group>(outlookTimeline),
                    () =>
                        m_timelineEntityFactory.Create<Activity>(outlookTimeline),
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift),
                    dayStartShift);

                foreach (var activity in outlookEvents.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
