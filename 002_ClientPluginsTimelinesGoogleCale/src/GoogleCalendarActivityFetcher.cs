using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly GoogleCalendarImporter _googleCalendarImporter;
	
	private readonly GlobalAppSettings _mtAppSettings;

	public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;

		_googleCalendarImporter = googleCalendarImporter;
		
		_mtAppSettings = globalAppSettings;
	}

	public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
	{
		DayStartShift dayStartShift = _mtAppSettings.GetSnapshot(null, false).GetDayStartShift();
		for (int date = endDate; date >= startDate; date--)
		{
			foreach (Activity activity in _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey
				, delegate
		        {
			        return _timelineEntityFactory.Create<Group>(timeline);
		        }
				, delegate
		        {
			        return _timelineEntityFactory.Create<Activity>(timeline);
		        }
				, ((GoogleCalendarTimeline)timeline).CalendarsToShow
				, WindowsDayStartShiftHelper.AsStartDateTime(date, (TimeSpan)dayStartShift)
				, WindowsDayStartShiftHelper.AsEndDateTime(date, (TimeSpan)dayStartShift))
				.OrderByDescending((Activity a) => a.EndTime))
			{
	            yield return activity;
			}
		}
	}

}
