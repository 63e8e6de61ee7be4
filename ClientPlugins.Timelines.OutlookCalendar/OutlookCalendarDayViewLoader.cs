/*
 * Loads Outlook calendar events for the day view on a background work item and returns at once.
 * Every requested timeline is read over the same from–to range with the current day-start shift.
 * The callback fires once per timeline with a one-entry dictionary, so a caller can receive
 * several callbacks for one load. A failing timeline is logged and reported with a null result and
 * its exception, and the remaining timelines still load.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory m_timelineEntityFactory;
        private readonly GlobalAppSettings m_globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            m_timelineEntityFactory = timelineEntityFactory;
            m_globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The callback runs on this worker thread, not on the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of any other type throws here. The inner catch reports it
                            // the same way as an import failure.
                            var outlookTimeline = (OutlookCalendarTimeline)timeline;
                            var outlookDayViewData = OutlookCalendarImporter.GetEvents(
                                outlookTimeline.OutlookCalendars,
                                outlookTimeline.UseCategories,
                                () => m_timelineEntityFactory.Create<Group>(outlookTimeline),
                                () => m_timelineEntityFactory.Create<Activity>(outlookTimeline),
                                fromLocalTime,
                                toLocalTime,
                                m_globalAppSettings.GetSnapshot().GetDayStartShift()
                            );

                            // The result carries no folders.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(outlookDayViewData, new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
