/*
 * Wraps calendar reads for a timeline so that each read first makes sure the shared credentials
 * hold a token good for at least five more minutes. If not, it logs in again, either interactively
 * or by a silent refresh. After that check, each method passes the shared AccessToken to
 * DataAccessApi to fetch calendars, items or the time zone setting. When a timeline is supplied
 * and the token was renewed, the new token data is copied onto that timeline and saved through the
 * timelines message client.
 */
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using ManicTime.Office365Calendar.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using System.Threading;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Client.Main.Logic;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _globCredentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(
        Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }


    /// <summary>
    /// Fetches the calendar list once, then yields one CalendarWithItems per selected calendar,
    /// with each calendar's items buffered into an array before it is yielded.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
    {
        await EnsureUserLogin(timeline).ConfigureAwait(false);
        var allCalendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        

        var selectedCalendarIds = timeline?.SelectedCalendars;

        // With no timeline or an empty selection, only calendars flagged IsDefault are used.
        // Otherwise only calendars whose Id is in the selection are kept, so selected ids that
        // match no calendar are skipped.
        var selectedCalendars = selectedCalendarIds.IsNullOrEmpty()
            ? allCalendars.Where(a => a.IsDefault).ToList()
            : allCalendars.Where(a => selectedCalendarIds.Contains(a.Id)).ToList();

        foreach (var calendar in selectedCalendars)
        {
            var items = await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync();

            yield return new CalendarWithItems(calendar, items);
        }

        // Relays items from the data API. The access token is read when enumeration starts, after
        // EnsureUserLogin has run.
        async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime startTime, DateTime endTime)
        {
            await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, startTime, endTime).ConfigureAwait(false))
            {
                yield return item;
            }
        }

    }
    

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureUserLogin(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

    }


    /// <summary>
    /// No timeline is passed, so a renewed token here is not saved to any timeline. Every item
    /// starts unchecked.
    /// </summary>
    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);
        // A calendar with an empty color gets the default calendar color instead of a parsed one.
        return calendars.Select(a => new Office365CalendarViewModelItem
        {
            Id = a.Id,
            Name = a.Name,
            IsChecked = false,
            CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty()? Office365DefaultCalendarColor.Get(): ColorHelper.ToArgb(a.Color))
        }).ToArray();
    }
    
    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
    {
        await EnsureUserLogin(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }


    private async Task EnsureUserLogin(ExchangeCalendarTimeline timeline = null, CancellationToken cancellationToken = default)
    {
        var validUntil = TimeSpan.FromMinutes(5);
        // Renews when the token expires within five minutes. For example, ValidUntilUtc 10:03 and
        // now 10:00 gives 10:03 < 10:05, so it renews.
        if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(validUntil))
        {
            // With no serialized token cache there is nothing to refresh from, so an interactive
            // login is needed.
            if (_globCredentials.SerializedTokenCache == null)
            {   //new login required
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {   //refresh token is valid, refresh login silently
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }
            // The token is persisted only when it was just renewed and a timeline was given.
            if (timeline != null)
            {
                SaveTokenCache(timeline);
            }
        }

    }
    
    
    private void SaveTokenCache(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
        // The cache bytes are stored on the timeline as an int array.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        // Blocks until the save completes, then copies the returned Timestamp back so the
        // in-memory timeline matches the saved one.
        var resultTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp = resultTimeline.Timestamp;
    }

}
