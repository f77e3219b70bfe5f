/*
 * Checks every cookie-authenticated request against a stored server-side session. It reads the
 * session id claim, loads the session through the caching service, then rejects the principal and
 * signs out of the "BrirariaSession" scheme when the session is missing, fails the cross-host
 * check or has expired; the last two cases also remove the stored session. A session that passes
 * has its activity updated, and a static dictionary shared by all instances keeps concurrent
 * requests for one session from running that update at the same time.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Identity;
using Briraria.Platform.Identity.Auth.Module.Extensions;
using Briraria.Platform.Licensing.Localization;
using Briraria.Platform.Storage.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Logging;

namespace Briraria.Delo.Identity.Module
{
    public class BrirariaCookieAuthenticationEvents : CookieAuthenticationEvents
    {
        private readonly ISessionManager<IWapiSession, long> _sessionManager;
        private readonly WapiSessionCachingService _wapiSessionCachingService;
        private readonly ILogger<BrirariaCookieAuthenticationEvents> _logger;
        private readonly SessionCrossHostValidator _sessionCrossHostValidator;

        public BrirariaCookieAuthenticationEvents(
            ISessionManager<IWapiSession, long> sessionManager,
            WapiSessionCachingService wapiSessionCachingService,
            ILoggerFactory loggerFactory,
            SessionCrossHostValidator sessionCrossHostValidator)
        {
            _sessionManager = sessionManager;
            _wapiSessionCachingService = wapiSessionCachingService;
            _logger = loggerFactory.CreateLogger<BrirariaCookieAuthenticationEvents>();
            _sessionCrossHostValidator = sessionCrossHostValidator;
        }

        /// <summary>
        /// Keys are the ids of sessions whose activity update is in progress; the value is always
        /// true and only the key's presence matters.
        /// </summary>
        private static readonly ConcurrentDictionary<long, bool> _sessionsForUpdate = new ConcurrentDictionary<long, bool>();

        public override async Task ValidatePrincipal(CookieValidatePrincipalContext context)
        {
            _logger.LogDebug("Проверка сессии");

            // When this claim is absent, the method returns without rejecting the principal or
            // signing out; it only sets the no-session-cookie message.
            var sessionIdClaimValue = context.Principal.Claims.FirstOrDefault(c => c.Type == "http://schemas.briraria.ru/platform/identity/claims/eossessionid")?.Value;

            if (string.IsNullOrWhiteSpace(sessionIdClaimValue))
            {
                _logger.LogInformation("IlSid не найден в утверждениях");
                context.HttpContext.SetNoSessionCookieMessage();
                return;
            }

            // long.Parse throws if the claim is present but not a valid long.
            var session = await _wapiSessionCachingService.GetWapiSessionAsync(long.Parse(sessionIdClaimValue));

            if (session == null)
            {
                _logger.LogInformation("Сессия не найдена");
                context.HttpContext.SetNoSessionMessage();
                await context.HttpContext.SignOutAsync("BrirariaSession");
                context.RejectPrincipal();
                return;
            }

            // Sid is used below to reload the session before its activity is updated.
            var sessionId = session.Sid;

            // Валидируем, что сессия соответствует ожидаемому host_id,
            // прежде чем делать с ней что-либо еще

            var isCorrectCrossServerValidation = await _sessionCrossHostValidator.ValidateAsync(session);

            if (!isCorrectCrossServerValidation)
            {
                _logger.LogInformation("Сессия не прошла проверку на корректность межсерверного запроса. sessionId={sessionId}", sessionId);
                context.HttpContext.SetNoSessionMessage();
                await context.HttpContext.SignOutAsync("BrirariaSession");
                // Unlike the missing-session branch, this one also removes the stored session
                // through the session manager.
                await _sessionManager.RemoveSessionAsync(session);
                context.RejectPrincipal();
                return;
            }

            var isSessionExpired = await _sessionManager.IsSessionExpiredAsync(session);

            if (isSessionExpired)
            {
                context.HttpContext.SetNoSessionMessage();
                await context.HttpContext.SignOutAsync("BrirariaSession");
                await _sessionManager.RemoveSessionAsync(session);
                context.RejectPrincipal();
            }
            else if (_sessionsForUpdate.TryAdd(session.IslSid!.Value, true))
            {
                // If TryAdd fails, another request is already updating this session, so this
                // request skips the update and still passes.
                try
                {
                    session = await _wapiSessionCachingService.GetWapiSessionAsync(sessionId);
                    // Only a BusinessLogicException with code LIC10 is swallowed, and the
                    // principal stays accepted; any other code is rethrown.
                    try
                    {
                        await _sessionManager.UpdateSessionActivityAsync(session, context.HttpContext.User);
                    }
                    catch (Briraria.Platform.Storage.Exceptions.BusinessLogicException pe)
                    {
                        /*contexts:
						С появлением лицензии readonly сессии закрываются просто по таймауту
						т.е. as is нормальная работа. Раньше, до лицензий, пользователи
						могли жить по 20 часов без перепроверки сессии.
						*/
                        if (pe.GetCode() != LicenseLoc.LIC10)
                            throw;
                    }
                }
                finally
                {
                    // Running in finally frees the key even when the update throws, so later
                    // requests for this session can update its activity again.
                    _sessionsForUpdate.Remove(session.IslSid!.Value, out _);
                }
            }
            // The expired branch has no early return, so this message is also logged after a
            // rejection.
            _logger.LogDebug("Сессионный тикет успешно проверен");
        }
    }
}
