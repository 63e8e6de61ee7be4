/*
 * Gets Microsoft Graph tokens through MSAL and hands each result, with the serialized token cache,
 * to a shared Office365Credentials. A refresh first loads the cache bytes from those credentials.
 * A before-access hook feeds those bytes to MSAL, which then tries a silent request for the first
 * cached account. An after-access hook copies the cache back into _serializedTokenCache whenever
 * it changed. When the caller asks for it, or MSAL needs user interaction, an interactive sign-in
 * runs instead.
 */
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Shared by both hooks and both token paths: loaded at the start of a refresh and replaced
        /// after any cache change.
        /// </summary>
        private byte[] _serializedTokenCache;
        private const string serializedTokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // No before-access hook is set here, so interactive sign-in starts from an empty
            // in-memory cache.
            IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            publicClientApplication.UserTokenCache.SetAfterAccess(CacheSerializeMsalV3);

            AuthenticationResult result = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, serializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded before the branch, so both paths start from the stored bytes.
                _serializedTokenCache = _globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                // Feeds the stored bytes in before MSAL reads its cache, so GetAccountsAsync can
                // find previously signed-in accounts.
                publicClientApplication.UserTokenCache.SetBeforeAccess((tokenCacheNotificationArgs) => { DeserializeTokenCache(tokenCacheNotificationArgs); });

                var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                publicClientApplication.UserTokenCache.SetAfterAccess(CacheSerializeMsalV3);

                // With no cached account, FirstOrDefault yields null and MSAL asks for
                // interaction, which is handled by the first catch.
                AuthenticationResult result = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(result, _serializedTokenCache, serializedTokenCacheFormat);
            }
            catch (MsalUiRequiredException)
            {
                // Errors thrown by this interactive fallback are not caught by the general catch
                // below.
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                throw;
            }
        }

        /// <summary>
        /// When nothing is stored, the cache is left empty. Otherwise the bytes are merged as MSAL
        /// v3, then tried as ADAL v3. If both fail, the errors are only logged.
        /// </summary>
        private void DeserializeTokenCache(TokenCacheNotificationArgs args)
        {
            if (_serializedTokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(_serializedTokenCache, shouldClearExistingCache: false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);

                    // fallback to adalv3
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                    }
                    catch (Exception adalException)
                    {
                        ApplicationLog.WriteError(adalException);
                    }
                }
            }
        }

        private void CacheSerializeMsalV3(TokenCacheNotificationArgs args)
        {
            // Read-only accesses leave the previous bytes in place.
            if (args.HasStateChanged)
            {
                _serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
