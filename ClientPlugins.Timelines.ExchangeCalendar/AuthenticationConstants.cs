/*
 * Holds the app client ID, redirect URI and Graph permission scopes that both token requests pass
 * to MSAL.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = { "User.Read", "Calendars.Read", "profile", "offline_access" };
    }
}
