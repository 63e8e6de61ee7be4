/*
 * Enumerates calendar activities for an Exchange calendar timeline. It passes the timeline, two
 * entity factories, the requested range and the global day start shift to GetEvents, then yields
 * the results ordered by end time, latest first. The constructor only stores its dependencies for
 * use by later calls.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar.Services;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Exceptions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Office365Calendar.Common;
namespace ClientPlugins.Timelines.ExchangeCalendar {
    public partial class ExchangeCalendarActivityFetcher : IActivityFetcher {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPersistedQueriesClient persistedQueriesClient;
        private readonly GlobalAppSettings globalAppSettings;
        public ExchangeCalendarActivityFetcher(   ITimelineEntityFactory timelineEntityFactory,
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
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Both factories are deferred, so each group or activity is created bound to this
            // timeline only when GetEvents invokes the factory.
            Func<Group> defaultDisplayNameGroupFactory = () => this.timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> defaultActivityFactory = () => this.timelineEntityFactory.Create<Activity>(timeline);
            DayStartShift dayStartShift = this.globalAppSettings.DayStartShift;
            // The cast throws InvalidCastException for any timeline that is not an
            // ExchangeCalendarTimeline. Because this is an iterator, nothing runs until the caller
            // starts enumerating. OrderByDescending buffers every event before the first yield, so
            // the whole range is fetched up front.
            foreach(var activity in this.GetEvents((ExchangeCalendarTimeline)timeline, defaultDisplayNameGroupFactory, defaultActivityFactory, startDate, endDate, dayStartShift).OrderByDescending(a => a.EndTime))
            {
                
                yield return activity;
            }                                                 
        }
    }

}
