/*
 * Constants of the Google Calendar part: its OAuth client id and secret, and the message shown for
 * missing or wrong credentials.
 */
namespace ManicTime.GoogleCalendar;

/// <summary>The OAuth client of the part (placeholders).</summary>
public static class AppSettings
{
    public const string ClientId = "000000000000-00000000000000000000000000000000.apps.googleusercontent.com";
    public const string ClientSecret = "000000000000000000000000";
}

public static class SR
{
    public const string ExceptionWrongCredentials = "Missing or wrong credentials.";
}
