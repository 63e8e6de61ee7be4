// Stand-in for Microsoft Graph, Exchange Web Services and Google Calendar: see Program.cs.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

public static class StubServers
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    /// <summary>Listens on 127.0.0.1: http for Graph and Google, https for EWS; port 0 takes a free one.</summary>
    public static WebApplication Create(string dataFile, int httpPort, int httpsPort, string certificateFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile));
        var certificate = CreateCertificate();
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        MapGraph(app, data["graph"]);
        MapEws(app, data["ews"]);
        MapGoogle(app, data["google"]);
        return app;
    }

    private static X509Certificate2 CreateCertificate()
    {
        var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static bool HasBearer(HttpRequest request, JsonNode service) =>
        request.Headers.Authorization.ToString() == $"Bearer {service["accessToken"]}";

    /// <summary>An event's start or end: a date ("yyyy-MM-dd", all-day) is midnight in the zone.</summary>
    private static DateTimeOffset Instant(JsonNode value, TimeZoneInfo zone)
    {
        var text = (string)value;
        if (text.Length > 10)
            return DateTimeOffset.Parse(text);
        var midnight = DateTime.Parse(text);
        return new DateTimeOffset(midnight, zone.GetUtcOffset(midnight));
    }

    /// <summary>The events that overlap from..to.</summary>
    private static IEnumerable<JsonNode> EventsIn(JsonNode events, DateTimeOffset from, DateTimeOffset to, TimeZoneInfo zone) =>
        events.AsArray().Where(e => Instant(e["start"], zone) < to && Instant(e["end"], zone) > from);

    private static bool IsAllDay(JsonNode e) => (bool?)e["allDay"] == true;

    // Graph v1.0: calendars, calendarView (paged, 2 events a page), mailboxSettings' time zone;
    // event times in UTC, or in the zone that a Prefer: outlook.timezone header names.
    private static void MapGraph(WebApplication app, JsonNode graph)
    {
        var mailboxZone = TimeZoneInfo.FindSystemTimeZoneById((string)graph["timeZone"]);
        var calendars = graph["calendars"].AsArray();
        var graphApi = app.MapGroup("/v1.0").AddEndpointFilter(async (context, next) =>
            HasBearer(context.HttpContext.Request, graph) ? await next(context) : Results.Unauthorized());

        graphApi.MapGet("/me/calendars", () => Results.Json(new
        {
            value = calendars.Select(c => new { id = (string)c["id"], name = (string)c["name"], hexColor = (string)c["hexColor"] ?? "", isDefaultCalendar = (bool?)c["isDefaultCalendar"] == true }),
        }));

        graphApi.MapGet("/me/mailboxSettings/timeZone", () => Results.Json(new { value = (string)graph["timeZone"] }));

        graphApi.MapGet("/me/calendars/{id}/calendarView", (HttpRequest request, string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
        {
            if (calendars.FirstOrDefault(c => (string)c["id"] == id) is not { } calendar)
                return Results.NotFound();
            var prefer = request.Headers["Prefer"].ToString();
            var zone = prefer.StartsWith("outlook.timezone=")
                ? TimeZoneInfo.FindSystemTimeZoneById(prefer["outlook.timezone=".Length..].Trim('"'))
                : TimeZoneInfo.Utc;
            // Only $skip is read. A $top in the query is ignored and each page holds two events,
            // whereas Graph honours $top.
            var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
            var events = EventsIn(calendar["events"], startDateTime, endDateTime, mailboxZone).ToList();
            string Time(JsonNode value) => TimeZoneInfo.ConvertTime(Instant(value, mailboxZone), zone).ToString("yyyy-MM-ddTHH:mm:ss.fffffff");
            var page = events.Skip(skip).Take(2).Select(e => new
            {
                id = (string)e["id"],
                subject = (string)e["title"],
                isAllDay = IsAllDay(e),
                location = new { displayName = (string)e["location"] ?? "" },
                categories = e["categories"]?.AsArray().Select(c => (string)c) ?? [],
                start = new { dateTime = Time(e["start"]), timeZone = zone.Id },
                end = new { dateTime = Time(e["end"]), timeZone = zone.Id },
            });
            var nextLink = skip + 2 < events.Count
                ? $"{request.Scheme}://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(request.Query["startDateTime"])}&endDateTime={Uri.EscapeDataString(request.Query["endDateTime"])}&$skip={skip + 2}"
                : null;
            return Results.Json(new Dictionary<string, object> { ["value"] = page, ["@odata.nextLink"] = nextLink });
        });
    }

    // EWS: FindItem of the calendar in a CalendarView window, as SOAP 1.1, Basic authentication.
    private static void MapEws(WebApplication app, JsonNode ews)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ews["username"]}:{ews["password"]}"));
        app.MapPost("/ews/exchange.asmx", async (HttpContext context) =>
        {
            if (!context.Request.IsHttps || context.Request.Headers.Authorization.ToString() != expected)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }

            var body = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            // Only CalendarView and BaseShape are read from the body. The SOAP header and any
            // AdditionalProperties are ignored, and date-only events are placed in this machine's
            // local zone. EWS honours the requested properties and time zone context.
            var view = body.Descendants(Messages + "CalendarView").Single();
            var idOnly = (string)body.Descendants(Types + "BaseShape").Single() == "IdOnly";
            // ItemId carries only Id; EWS also sends a ChangeKey attribute.
            var items = EventsIn(ews["items"], DateTimeOffset.Parse((string)view.Attribute("StartDate")),
                    DateTimeOffset.Parse((string)view.Attribute("EndDate")), TimeZoneInfo.Local)
                .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue)
                .Select(e => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"])),
                    idOnly ? null : new object[]
                    {
                        new XElement(Types + "Subject", (string)e["title"]),
                        new XElement(Types + "Categories", e["categories"]?.AsArray().Select(c => new XElement(Types + "String", (string)c))),
                        new XElement(Types + "Start", Instant(e["start"], TimeZoneInfo.Local).UtcDateTime),
                        new XElement(Types + "End", Instant(e["end"], TimeZoneInfo.Local).UtcDateTime),
                        new XElement(Types + "IsAllDayEvent", IsAllDay(e)),
                        new XElement(Types + "Location", (string)e["location"] ?? ""),
                    }));
            // RootFolder has no TotalItemsInView or IncludesLastItemInRange attributes, both of
            // which EWS sends.
            var response = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItemResponse",
                        new XElement(Messages + "ResponseMessages",
                            new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(Messages + "ResponseCode", "NoError"),
                                new XElement(Messages + "RootFolder", new XElement(Types + "Items", items)))))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    // Google Calendar v3: calendar list, colours, events (single events in the timeMin..timeMax window).
    private static void MapGoogle(WebApplication app, JsonNode google)
    {
        var calendars = google["calendars"].AsArray();
        var googleApi = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            HasBearer(context.HttpContext.Request, google)
                ? await next(context)
                : Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401));
        object Entry(JsonNode c) => new
        {
            kind = "calendar#calendarListEntry",
            id = (string)c["id"],
            summary = (string)c["summary"],
            colorId = (string)c["colorId"],
            backgroundColor = (string)google["colors"][(string)c["colorId"]],
        };

        googleApi.MapGet("/users/me/calendarList", () => Results.Json(new { kind = "calendar#calendarList", items = calendars.Select(Entry) }));

        googleApi.MapGet("/users/me/calendarList/{id}", (string id) =>
            calendars.FirstOrDefault(c => (string)c["id"] == id) is { } c ? Results.Json(Entry(c)) : Results.NotFound());

        googleApi.MapGet("/colors", () => Results.Json(new
        {
            kind = "calendar#colors",
            calendar = google["colors"].AsObject().ToDictionary(c => c.Key, c => new { background = (string)c.Value, foreground = "#1d1d1d" }),
        }));

        // timeMin and timeMax are required here, so a request without them fails binding with 400;
        // Google treats both as optional. maxResults, pageToken, singleEvents and orderBy are
        // ignored, so every matching event comes in one response with no nextPageToken.
        googleApi.MapGet("/calendars/{id}/events", (string id, DateTimeOffset timeMin, DateTimeOffset timeMax) =>
        {
            if (calendars.FirstOrDefault(c => (string)c["id"] == id) is not { } calendar)
                return Results.NotFound();
            object Time(JsonNode e, string field) => IsAllDay(e)
                ? new { date = (string)e[field] }
                : new { dateTime = Instant(e[field], TimeZoneInfo.Local).ToString("yyyy-MM-ddTHH:mm:sszzz") };
            return Results.Json(new
            {
                kind = "calendar#events",
                items = EventsIn(calendar["events"], timeMin, timeMax, TimeZoneInfo.Local).Select(e => new Dictionary<string, object>
                {
                    ["id"] = (string)e["id"],
                    ["summary"] = (string)e["title"],
                    ["location"] = (string)e["location"],
                    ["description"] = (string)e["description"],
                    ["start"] = Time(e, "start"),
                    ["end"] = Time(e, "end"),
                }),
            });
        });
    }
}
