/*
 * Reads the signed-in user's calendars, events and mailbox time zone from Microsoft Graph through
 * plain HTTP GETs, each carrying the bearer token the caller passes. Every request goes through
 * GetAsync, which resolves the address against the shared base, adds the time-zone preference when
 * one is given and parses the JSON reply. GetCalendarItemsForCalendar first reads the mailbox time
 * zone. It then requests calendar-view pages and yields each item as its page arrives, following
 * Graph's next links until a page carries none.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>Reads calendars through Microsoft Graph v1.0.</summary>
public class DataAccessApi
{
    /// <summary>Graph's address; the GRAPH_BASE_URL setting points it elsewhere.</summary>
    private static readonly Uri BaseAddress =
        new(Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0/");

    /// <summary>
    /// Web defaults match property names without regard to case, so Graph's camel-case "value" or
    /// "subject" fill the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client per DataAccessApi instance, reused for all of its requests.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
        (await GetAsync<Page<Office365CalendarData>>(accessToken, "me/calendars").ConfigureAwait(false)).Value;

    /// <summary>The calendar's events in the window, each occurrence of a series apart, with times given
    /// in the mailbox's time zone; follows Graph's paging.</summary>
    public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(
        string accessToken, string calendarId, DateTime startTime, DateTime endTime)
    {
        // Read once per enumeration and passed with every page request.
        var timeZone = (await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false)).TimeZone;
        var address = $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
            $"?startDateTime={FormatTime(startTime)}&endDateTime={FormatTime(endTime)}";
        while (address != null)
        {
            // NextLink is an absolute address. Combining it with BaseAddress in GetAsync leaves it
            // unchanged.
            var page = await GetAsync<Page<CalendarItem>>(accessToken, address, timeZone).ConfigureAwait(false);
            foreach (var item in page.Value)
            {
                yield return item;
            }

            address = page.NextLink;
        }
    }

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        GetAsync<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

    private async Task<T> GetAsync<T>(string accessToken, string address, string timeZone = null)
    {
        // A relative address resolves under BaseAddress, whose trailing slash makes "me/calendars"
        // land after "v1.0/". Without that slash the "v1.0" segment would be replaced.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, address));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (timeZone != null)
        {
            // Asks Graph to express event times in the given zone.
            request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
        }

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, which ends a paging enumeration at
        // that point.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
    }

    /// <summary>
    /// The offset comes from the DateTime's Kind: Utc gives +00:00, while Local or Unspecified
    /// takes the local offset. Escaping turns "+" into %2B, which a query string would otherwise
    /// read as a space.
    /// </summary>
    private static string FormatTime(DateTime time) => Uri.EscapeDataString(new DateTimeOffset(time).ToString("o"));

    private class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
