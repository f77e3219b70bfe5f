/*
 * Supplies the session cookie for server-to-server HTTP calls. The cookie name comes from the
 * "BrirariaSession" cookie authentication options. The value is the Sid of a Wapi session, fetched
 * from WapiSessionCachingService by the numeric session id. Both are written into the outgoing
 * request's Cookie header, together with a CrossHost flag.
 */
using Briraria.Delo.Identity.Module.Services;
using Briraria.Platform.Identity;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http;

namespace Briraria.Delo.Identity.Module;

/// <summary>
/// Формирование/обновление/копирование Cookies для межсерверного HTTP выполнения.
/// </summary>
internal class HttpIdentityHelper(
    HttpIdentityHelperBaseDependencies deps,
    IOptionsMonitor<CookieAuthenticationOptions> options,

    WapiSessionCachingService wapiSessionCachingService
) : HttpIdentityHelperBase(deps)
{
    /// <summary>
    /// The name is read once, when the object is built, so later changes to the options are not
    /// seen by this instance.
    /// </summary>
    private readonly string _sessionCookieName = options.Get("BrirariaSession").Cookie.Name;
    private readonly WapiSessionCachingService _wapiSessionCachingService = wapiSessionCachingService;

    protected override string SessionCookieName => _sessionCookieName;

    protected override async Task<string> GetSessionCookieAsync(
        string sessionId,
        CancellationToken cancellationToken = default
    )
    {
        // The session id must be text holding a long, for example "12345" gives 12345. Input such
        // as "abc", an empty string or null throws instead of reaching the cache.
        if (!long.TryParse(sessionId, out var sessionIsn))
        {
            throw new InvalidOperationException(
                $"sessionId \"{sessionId}\" not recognized as valid long."
            );
        }

        var wapiSession = await _wapiSessionCachingService.GetWapiSessionAsync(sessionIsn, cancellationToken);
        return wapiSession.Sid;
    }

    protected override void TryAddToHeaders(HttpRequestMessage message, string sessionCookie)
    {
        // The header value is built as name=value. TryAddWithoutValidation adds it without
        // checking the header format.
        message.Headers.TryAddWithoutValidation("Cookie", SessionCookieName + "=" + sessionCookie);
        // bool.TrueString supplies the value "True".
        message.Headers.TryAddWithoutValidation("CrossHost", bool.TrueString);
    }
}
