/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache. Values come from the constructor, from an MSAL authentication result, or from strings and
 * numbers stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        #region Properties

        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        #endregion Properties

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC so that ValidUntilUtc is comparable regardless of the
            // result's offset.
            this.ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            this.AccessToken = authResult.AccessToken;
            this.Email = authResult.Account.Username;
            this.SerializedTokenCache = serializedTokenCache;
            this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // An unparsable expiry string falls back to DateTimeOffset.MinValue, so the stored
                // token reads as already expired.
                this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException) { this.ValidUntilUtc = DateTimeOffset.MinValue; }
            // Email is not taken from the timeline here, so it keeps whatever value it had before.
            this.AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache blob.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(i => (byte) i).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
