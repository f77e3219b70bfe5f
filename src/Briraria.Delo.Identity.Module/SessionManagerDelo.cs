/*
 * Stores web API sessions as database rows through Entity Framework, on top of a base session
 * manager that sets the expiry check interval. Creating a session reads the configured timeout and
 * marks every stored session of the same user and app for deletion. It then adds the new row and
 * saves everything in one call, using a mutation context built for that user. Activity updates
 * move LastRequestTime and ExpirationTime forward, but only once the last request is older than a
 * check interval. Reads go either straight to the context without tracking or through the session
 * and user caching services. Each save is followed by clearing the change tracker, so untracked
 * entities can be attached again on later calls.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Briraria.Platform.Identity;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading;
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Data.Common;
using LazyCache;
using Briraria.Platform.AppSettings;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Logging;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Briraria.Platform.Settings.Identity;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Delo.Identity.Module
{
    /// <summary>
    /// Session manager keyed by the numeric IslSid, while the string Sid is the session identifier
    /// passed to and from the platform.
    /// </summary>
    public class SessionManagerDelo : SessionManagerBaseDb<IWapiSession, long>
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDataContext _dataContext;
        private readonly UserCachingService _userCachingService;
        /// <summary>
        /// Read once, when the manager is built, from the accessor. Used later for session id
        /// generation and the backend address of a new session.
        /// </summary>
        private readonly HttpContext _context;
        private readonly IAppSettingsService _appSettingsService;
        private readonly TimeLogger<SessionManagerDelo> _timeLogger;
        private readonly WapiSessionCachingService _wapiSessionCachingService;

        public SessionManagerDelo(IServiceProvider serviceProvider, IDataContext dataContext, UserCachingService userCachingService, 
            ILogger<SessionManagerDelo> logger, IDbDateTime dbDateTime, IAppCache cache,
            IHttpContextAccessor contextAccessor, IAppSettingsService appSettingsService, TimeLogger<SessionManagerDelo> timeLogger, 
            WapiSessionCachingService wapiSessionCachingService) :
                base(logger, cache, dbDateTime)
        {
            _serviceProvider = serviceProvider;
            _dataContext = dataContext;
            _userCachingService = userCachingService;
            _context = contextAccessor.HttpContext;
            _appSettingsService = appSettingsService;
            _timeLogger = timeLogger;
            _wapiSessionCachingService = wapiSessionCachingService;
        }

        /// <summary>
        /// Also limits how often activity is written: with a long timeout, LastRequestTime is
        /// refreshed at most once per five minutes.
        /// </summary>
        protected override TimeSpan CheckSessionExpirationInterval => TimeSpan.FromMinutes(5);
        /// <summary>
        /// Cast, so the injected data context must also be an EF DbContext, or an
        /// InvalidCastException follows here.
        /// </summary>
        protected override DbContext DbContext => (DbContext) _dataContext;

        protected override Task<DateTime?> GetExpirationTimeAsync(IWapiSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(session.ExpirationTime);
        }

        protected override Task<DateTime?> GetLastRequestTimeAsync(IWapiSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(session.LastRequestTime);
        }

        /// <summary>
        /// IslSid is read through .Value, so only a session whose IslSid is filled can be
        /// identified.
        /// </summary>
        protected override long GetId(IWapiSession session)
        {
            return session.IslSid.Value;
        }

        /// <summary>
        /// Marks the row deleted, then saves with a mutation context for the session's user and
        /// clears the tracker so later calls start empty.
        /// </summary>
        protected override async Task RemoveSessionInnerAsync(IWapiSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            _dataContext.SetDeletedState(session);
            
            var user = await _userCachingService.GetUserAsync(session.Uisn, cancellationToken);
            
            await _dataContext.SaveChangesAsync(_serviceProvider,
                    _dataContext.CreateMutationContext(user, false, null, default, cancellationToken));
            _dataContext.ChangeTracker.Clear();
        }

        private async Task<long> GetTimeoutAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var defaultConfigItem = await _appSettingsService.GetAsync<SessionCfg>("Default", cancellationToken);
            // A missing "Default" setting, or one without TimeoutInMinutes, falls back to 20
            // minutes. There is no lower bound, so zero or a negative value passes through
            // unchanged.
            long timeout = defaultConfigItem?.TimeoutInMinutes ?? 20;
            // 1440 minutes is one day. For example, a setting of 3000 logs the warning and returns
            // 1440.
            if (timeout > 1440)
            {
                _timeLogger.LogWarning(
                    $"{nameof(SessionManagerDelo)}.{nameof(GetTimeoutAsync)}",
                    "Значение таймаута из настройки ({timeout}) было обрезано до максимального (1440)",
                    timeout);
                timeout = 1440;
            }
            return timeout;
        }
        public override async Task UpdateSessionActivityAsync(IWapiSession session, ClaimsPrincipal principal, CancellationToken cancellationToken = default(CancellationToken))
        {
            var lastRequestTime = await GetLastRequestTimeAsync(session, cancellationToken);
            var dt = await DbDateTime.UtcNowAsync(cancellationToken);
            var timeout = TimeSpan.FromMinutes(await GetTimeoutAsync(cancellationToken));
            // Short timeouts get half their length as the interval. For example, a timeout of 4
            // minutes gives 2 minutes, while 20 minutes gives the 5 minute check interval. A
            // session with no LastRequestTime is always updated.
            var expirationInterval = timeout < CheckSessionExpirationInterval
                ? timeout / 2
                : CheckSessionExpirationInterval;
            //более длинные интервалы обновления мешают тестированию
            if (!lastRequestTime.HasValue || lastRequestTime.Value.Add(expirationInterval) < dt)
            {
                var entry = DbContext.Entry(session);
                // Refreshes the session from the database before writing, so the update works on
                // current values.
                await entry.ReloadAsync(cancellationToken);
                //сессия могла быть удалена
                if (entry.Entity != null)
                {
                    await UpdateSessionActivityInnerAsync(session, principal, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Sets both times from the database clock plus the configured timeout, then saves. A
        /// concurrency conflict caused by a row that no longer exists is absorbed; any other
        /// conflict is rethrown.
        /// </summary>
        protected override async Task UpdateSessionActivityInnerAsync(IWapiSession session, ClaimsPrincipal principal, CancellationToken cancellationToken = default(CancellationToken))
        {
            //updates lastRequestTime and expirationTime
            Logger.LogTrace("Изменение активности сессии для пользователя UISN={uisn}", session.Uisn);
            var dt = await DbDateTime.UtcNowAsync(cancellationToken);
            // The session may arrive untracked from an AsNoTracking query, so it is attached
            // before its properties change.
            _dataContext.EnsureTracked(session);
            
            var timeout = await GetTimeoutAsync(cancellationToken);
            
            session.LastRequestTime = dt;
            // For example, dt at 10:00 with a 20 minute timeout gives an ExpirationTime of 10:20.
            session.ExpirationTime = dt.Add(TimeSpan.FromMinutes(timeout));
            try
            {
                var user = await _userCachingService.GetUserAsync(session.Uisn, cancellationToken);
            
                await _dataContext.SaveChangesAsync(_serviceProvider,
                    _dataContext.CreateMutationContext(user, false, null, default, cancellationToken));
                _dataContext.ChangeTracker.Clear();
            }
            catch (DbUpdateConcurrencyException updateConcurrencyException)
            {
                // Single() assumes the conflict involves exactly the one tracked session, since
                // the tracker was cleared after each earlier save.
                var entry = updateConcurrencyException.Entries.Single();
                // No database values means the row was deleted meanwhile. The tracker is cleared
                // and the update is dropped silently.
                if (entry.GetDatabaseValues() == null)
                {
                    _dataContext.ChangeTracker.Clear();
                }
                else
                {
                    throw;
                }
            }
        }

        public override async Task<IWapiSession> GetSessionAsync(long sessionId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns null when no row matches. SingleOrDefaultAsync throws if more than one row
            // has the id.
            return await _dataContext.WapiSessions
                .Where(p => p.IslSid == sessionId)
                .AsNoTracking()
                .SingleOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Same lookup by the string Sid, untracked, with null when nothing matches.
        /// </summary>
        public override async Task<IWapiSession> GetSessionBySidAsync(string sid, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await _dataContext.WapiSessions
                .Where(p => p.Sid == sid)
                .AsNoTracking()
                .SingleOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Builds claims from the cached session and cached user. If either is missing, an empty
        /// sequence is returned rather than null.
        /// </summary>
        public override async Task<IEnumerable<Claim>> GetClaimsAsync(string sid, CancellationToken cancellationToken = default(CancellationToken))
        {
            var session = await _wapiSessionCachingService.GetWapiSessionAsync(sid);
            
            if (session == null)
                return Enumerable.Empty<Claim>();
            
            var user = await _userCachingService.GetUserAsync(session.Uisn);
            
            if (user == null)
                return Enumerable.Empty<Claim>();

            // Three claims: the user id, the numeric IslSid under a platform claim type, and the
            // user's name taken from UserCl.ClassifName.
            var claims = new[]
            {
                new Claim(ClaimTypes.NameIdentifier, session.Uisn.ToString()),
                new Claim("http://schemas.briraria.ru/platform/identity/claims/eossessionid", session.IslSid.ToString()),
                new Claim(ClaimTypes.Name, user.UserCl.ClassifName),
            };
            return claims;
        }

        /// <summary>
        /// Untracked list of all sessions of the user, empty if there are none.
        /// </summary>
        public async Task<IEnumerable<IWapiSession>> GetSessionsByUserIdAsync(long userId, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await _dataContext.WapiSessions
                .Where(p => p.Uisn == userId)
                .AsNoTracking()
                .ToListAsync(cancellationToken);
        }

        public override async Task<SessionCreateResult> CreateSessionAsync(ClaimsPrincipal principal, CancellationToken cancellationToken = default(CancellationToken))
        {
            var timeout = await GetTimeoutAsync(cancellationToken);
            var dt = await DbDateTime.UtcNowAsync(cancellationToken);
            var expirationTime = dt.Add(TimeSpan.FromMinutes(timeout));
            // The user id claim is converted to long, so a non-numeric value throws here before
            // anything is saved.
            var userId = Convert.ToInt64(principal.GetUserIdAny());
            var user = await _userCachingService.GetUserAsync(userId, cancellationToken);
            //закрываем все неактивные сессии WAPI-приложений текущего пользователя
            //если идентификатор приложения не задан - сессии не закрываем
            
            var app = principal.GetApp();
            // Without an app identifier, existing sessions are kept and the new one is added
            // beside them.
            if (!string.IsNullOrEmpty(app))
            {
                foreach (var x in await _dataContext.WapiSessions
                    .Where(p => p.Uisn == userId && p.App == app)
                    .AsNoTracking()
                    .ToListAsync(cancellationToken))
                {
                    // These deletions are saved together with the new session by the single
                    // SaveChangesAsync below.
                    _dataContext.SetDeletedState(x);
                }
            }
            
            // The string Sid comes from the current HTTP context, through the helper.
            var sid = SessionIdGenerationHelper.NewSessionId(_context);
            Logger.LogDebug("Создание новой сессии. Uisn: {userId}; sessionId: {sid}; ExpirationTime: {expTime}", userId, sid, expirationTime);
            var session = _dataContext.CreateWapiSession();
            // DbSpid is left null on a new session.
            session.DbSpid = null;
            session.ExpirationTime = expirationTime;
            session.LastRequestTime = dt;
            session.LoginTime = dt;
            session.Sid = sid;
            session.Uisn = userId;
            session.App = app;
            // Records which backend served the creating request.
            session.AppServer = _context.GetBackendAddress();
            _dataContext.SetAddedState(session);
            await _dataContext.SaveChangesAsync(_serviceProvider,
                _dataContext.CreateMutationContext(user, false, null, default, cancellationToken));
            _dataContext.ChangeTracker.Clear();
            Logger.LogInformation("Создание новой сессии выполнено успешно. Uisn: {userId}; sessionId: {sid}; ExpirationTime: {expTime}", userId, sid, expirationTime);
            // IslSid is read after the save, so it must be filled in by that save. The caller gets
            // this numeric id as text, not the string Sid.
            return SessionCreateResult.Success(session.IslSid.Value.ToString());
        }

        public override async Task<string> GetSidBySessionIdAsync(string sessionId, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Maps the numeric id returned by CreateSessionAsync back to the string Sid through
            // the cache. Text that is not a number makes long.Parse throw, and an unknown id gives
            // null.
            var session = await _wapiSessionCachingService.GetWapiSessionAsync(long.Parse(sessionId));
            return session?.Sid;
        }
    }
}
