/*
 * Loads Exchange calendar events for the day view as work queued through
 * ThreadHelper.QueueUserWorkItem. Only the keys of the incoming dictionary are read, and each
 * timeline is handled in turn. The start time is shifted back by the day start offset, token
 * credentials are applied when present, and the events are fetched with
 * ExchangeCalendarImporter.GetEvents. The events are sorted latest end time first and stored by
 * timeline. The callback receives either the full result dictionary with a null exception, or a
 * null dictionary with the exception that stopped the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar.Services;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Exceptions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;

using System.Runtime.Remoting;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Folders;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public  class ExchangeCalendarDayViewLoader : IDayViewLoader {

        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPersistedQueriesClient persistedQueriesClient;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalendarService,
            IPersistedQueriesClient persistedQueriesClient,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService = office365CalendarService;
            this.persistedQueriesClient = persistedQueriesClient;
            this.globalAppSettings = globalAppSettings;
            this.credentials = credentials;
        }

        public void BeginLoad(
               Dictionary<Timeline, object> timelinesWithTimestamps,
               DateTime fromLocalTime,
               DateTime toLocalTime,
               Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var timelines = timelinesWithTimestamps.Keys;

                    var results = new Dictionary<Timeline, DayViewLoadResult>();
                    foreach(var timeline in timelines)
                    {
                        DayStartShift dayStartShift = this.globalAppSettings.DayStartShift;
                        var dayStartOffset = dayStartShift.IntValue;
                        // Only the start is moved, back by the offset in minutes. With an offset
                        // of 240, a from time of 00:00 becomes 20:00 on the previous day. A
                        // negative offset moves the start forward, and toLocalTime is left
                        // unchanged.
                        var fromTime = fromLocalTime.AddMinutes(-dayStartOffset);
                        Func<Group> defaultDisplayNameGroupFactory = () => this.timelineEntityFactory.Create<Group>(timeline);
                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        // The credentials object is shared and set globally, so it must be set
                        // before GetEvents. A timeline without a token reuses whatever credentials
                        // an earlier call left in place.
                        if (exchangeTimeline.AccessToken != null)
                        {
                            this.credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
                        }
                        // The identity lambda hands the password through unchanged. ToArray forces
                        // the fetch to happen on this worker thread rather than later, when the
                        // day view reads the result.
                        var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline, defaultDisplayNameGroupFactory, () => this.timelineEntityFactory.Create<Activity>(timeline), fromTime, toLocalTime, this.office365CalendarService, password => password, dayStartShift).OrderByDescending(a => a.EndTime).ToArray();
                        // Every result carries an empty folder array and null as its third
                        // argument. Keys come from a dictionary, so Add never meets a duplicate
                        // here.
                        results.Add(timeline, new DayViewLoadResult(activities, new Folder[0], null));
                    }
                    
                    onLoadComplete(results, null);
                }
                catch(Exception exception)
                {
                    // An exception from any timeline discards the results already gathered for
                    // earlier timelines.
                    onLoadComplete(null, exception);
                }
            });
        }                                            
    }

}
