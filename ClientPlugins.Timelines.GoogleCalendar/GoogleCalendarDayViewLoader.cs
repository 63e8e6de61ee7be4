using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly GoogleCalendarImporter _googleCalendarImporter;

	public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
	{
		_timelineEntityFactory = timelineEntityFactory;

		_googleCalendarImporter = googleCalendarImporter;
	}

	public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		ThreadHelper.QueueUserWorkItem(delegate
        {
            try
            {
                foreach (Timeline item in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        onLoadComplete(new Timeline[1] { item }.ToDictionary((Timeline a) => a, (Timeline a) => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)a).TimelineKey, () => _timelineEntityFactory.Create<Group>(item), () => _timelineEntityFactory.Create<Activity>(item), ((GoogleCalendarTimeline)a).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new Timeline[1] { item }.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex2)
            {
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a, (Timeline a) => (DayViewLoadResult)null), ex2);
            }
        });
	}
}
