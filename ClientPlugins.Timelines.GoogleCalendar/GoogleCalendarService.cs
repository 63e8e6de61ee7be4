/*
 * Reads a user's Google calendars and their events with read-only OAuth access, with credentials
 * kept per timeline key. Each public call authorizes through the broker against a file-backed
 * token store, builds a new CalendarService, makes one request through GoogleApiService and
 * disposes the service when the method ends. Loading events first fetches the color definitions if
 * none are set yet and keeps them in CalendarColors for later event calls. Calendar list entries
 * become selectable items whose WPF brushes are built from each calendar's background color.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        public const string ProtocolName = GoogleCalendarPlugin.TimelineTypeName;

        /// <summary>
        /// Token store rooted at keyPath; the true argument makes FileDataStore treat keyPath as a
        /// full path rather than a folder name under the application data directory.
        /// </summary>
        private readonly FileDataStore _dataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        /// <summary>
        /// Stays null until the first GetCalendarEvents call loads it or a caller sets it; this
        /// class never refreshes it once it is set.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get { return _calendarColors; }
            set { _calendarColors = value; }
        }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = AppSettings.ClientSecret;
            _clientId = AppSettings.ClientId;
            _dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// Asynchronously gets the credentials.
        /// </summary>
        /// <param name="timelineKey">The timeline key.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="System.Exception">
        /// Missing or wrong credentials.
        /// </exception>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Only an ArgumentException raised during authorization is replaced by an Exception
            // with the wrong-credentials message; any other exception reaches the caller
            // unchanged.
            try
            {
                var clientSecrets = new ClientSecrets
                    {
                        ClientId = _clientId,
                        ClientSecret = _clientSecret
                    };
                // Only the read-only calendar scope is requested, and the token is stored under
                // timelineKey, so each timeline can hold a different user's authorization.
                string[] scopes = { CalendarService.Scope.CalendarReadonly };
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, _dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception(SR.ExceptionWrongCredentials);
            }
        }

        /// <summary>
        /// Gets the calendar events.
        /// </summary>
        /// <param name="timelineKey">The timeline key.</param>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        /// <param name="calendarIds">The calendar ids.</param>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are loaded through their own service instance, so the first event request
            // authorizes twice, the second time from the stored token.
            if (this.CalendarColors == null)
            {
                await GetCalendarColors(timelineKey);
            }
            // The service is disposed when this method returns, after the awaited event request
            // has completed.
            using var service = await CreateCalendarService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, this.CalendarColors)
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the calendar list.
        /// </summary>
        /// <param name="timelineKey">The timeline key.</param>
        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var service = await CreateCalendarService(timelineKey).ConfigureAwait(false);
            var response = await GoogleApiService.GetCalendarListAsync(service);
            // Items keep the order of the API response, one list item per calendar entry.
            return response.Items.Select(CreateGoogleCalendarListItem).ToArray();
        }

        /// <summary>
        /// Gets the calendar colors.
        /// </summary>
        /// <param name="timelineKey">The timeline key.</param>
        private async Task GetCalendarColors(string timelineKey)
        {
            using var service = await CreateCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        /// <summary>
        /// Creates the calendar service.
        /// </summary>
        /// <param name="timelineKey">The timeline key.</param>
        private async Task<CalendarService> CreateCalendarService(string timelineKey)
        {
            // CancellationToken.None means authorization started from these methods cannot be
            // cancelled by their callers.
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            // The base URI is read from the GOOGLE_CALENDAR_BASE_URL environment variable each
            // time a service is built.
            return new CalendarService(new BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                    ApplicationName = GoogleApiService.ApplicationName,
                    BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL"),
                });
        }

        /// <summary>
        /// Creates the google calendar list item.
        /// </summary>
        /// <param name="calendarListEntry">The calendar list entry.</param>
        private GoogleCalendarListItem CreateGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            // Every calendar starts checked, so all calendars are selected until the user clears
            // some.
            return new GoogleCalendarListItem
            {
                IsChecked = true,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor = new System.Windows.Media.SolidColorBrush(ConvertArgbColor(calendarListEntry.BackgroundColor.ToArgb()))
            };
        }

        /// <summary>
        /// Converts the argb color.
        /// </summary>
        /// <param name="argb">The ARGB.</param>
        private System.Windows.Media.Color ConvertArgbColor(int argb)
        {
            // Copies the four channels from the GDI+ color into a WPF color; for example
            // 0xFF336699 gives A=255, R=0x33, G=0x66, B=0x99.
            var argbColor = System.Drawing.Color.FromArgb(argb);
            return System.Windows.Media.Color.FromArgb(argbColor.A, argbColor.R, argbColor.G, argbColor.B);
        }
    }
}
