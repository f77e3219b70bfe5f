// Заглушка платформы производителя: контракты идентификации (менеджеры пользователя и сессий, результаты входа).
using System.Security.Claims;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Identity.Model;
using LazyCache;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Identity
{
    public interface IAuthenticationConfigurator
    {
        void ConfigureAuthenticationServices(AuthenticationBuilder builder);
    }

    public class CheckPasswordPolicyResult
    {
        public bool IsSuccess { get; init; }
        public string Message { get; init; }
    }

    public interface IUserManager<TUser, TKey>
    {
        TUser CurrentUser { get; }
        TKey GetUserId();
        string GetUserName();
        Task<bool> LoadUserByUserNameAsync(string userName, CancellationToken cancellationToken = default);
        Task<bool> LoadUserByOsUserNameAsync(string osUserName, CancellationToken cancellationToken = default);
        /// <returns>0 - пароль верен.</returns>
        Task<int> CheckPasswordAsync(string password, CancellationToken cancellationToken = default);
        Task<CheckPasswordPolicyResult> CheckPasswordPolicyAsync(string password, string oldPassword, CancellationToken cancellationToken = default);
        Task SetPasswordAsync(string password, CancellationToken cancellationToken = default);
    }

    public class BrirariaSignInResult
    {
        public bool IsSuccess { get; private init; }
        public string Message { get; private init; }
        public string Code { get; private init; }
        /// <summary>Куда направить пользователя для выполнения условия входа.</summary>
        public string RedirectPath { get; private init; }
        /// <summary>Выдать временную сессию (BrirariaTempSession) для перехода по RedirectPath.</summary>
        public bool TemporarySignIn { get; private init; }

        public static BrirariaSignInResult Success() => new() { IsSuccess = true };

        public static BrirariaSignInResult Fail(string message, string code = null, string redirectPath = null, bool temporarySignIn = true)
            => new() { Message = message, Code = code, RedirectPath = redirectPath, TemporarySignIn = temporarySignIn && redirectPath != null };
    }

    public class SessionCreateResult
    {
        public bool IsSuccess { get; private init; }
        public string SessionId { get; private init; }

        public static SessionCreateResult Success(string sessionId) => new() { IsSuccess = true, SessionId = sessionId };
    }

    public interface ISessionManagerBase
    {
        Task<SessionCreateResult> CreateSessionAsync(ClaimsPrincipal principal, CancellationToken cancellationToken = default);
        Task<IEnumerable<Claim>> GetClaimsAsync(string sid, CancellationToken cancellationToken = default);
        Task<string> GetSidBySessionIdAsync(string sessionId, CancellationToken cancellationToken = default);
    }

    public interface ISessionManager<TSession, TKey> : ISessionManagerBase
    {
        Task<TSession> GetSessionAsync(TKey sessionId, CancellationToken cancellationToken = default);
        Task<TSession> GetSessionBySidAsync(string sid, CancellationToken cancellationToken = default);
        Task<bool> IsSessionExpiredAsync(TSession session, CancellationToken cancellationToken = default);
        Task RemoveSessionAsync(TSession session, CancellationToken cancellationToken = default);
        Task UpdateSessionActivityAsync(TSession session, ClaimsPrincipal principal, CancellationToken cancellationToken = default);
    }

    /// <summary>Сессии, хранимые в БД; истечение сверяется с часами БД.</summary>
    public abstract class SessionManagerBaseDb<TSession, TKey> : ISessionManager<TSession, TKey>
    {
        protected SessionManagerBaseDb(ILogger<SessionManagerBaseDb<TSession, TKey>> logger, IAppCache cache, IDbDateTime dbDateTime)
        {
            Logger = logger;
            Cache = cache;
            DbDateTime = dbDateTime;
        }

        protected ILogger Logger { get; }
        protected IAppCache Cache { get; }
        protected IDbDateTime DbDateTime { get; }

        protected abstract TimeSpan CheckSessionExpirationInterval { get; }
        protected abstract DbContext DbContext { get; }
        protected abstract Task<DateTime?> GetExpirationTimeAsync(TSession session, CancellationToken cancellationToken = default);
        protected abstract Task<DateTime?> GetLastRequestTimeAsync(TSession session, CancellationToken cancellationToken = default);
        protected abstract TKey GetId(TSession session);
        protected abstract Task RemoveSessionInnerAsync(TSession session, CancellationToken cancellationToken = default);
        protected abstract Task UpdateSessionActivityInnerAsync(TSession session, ClaimsPrincipal principal, CancellationToken cancellationToken = default);

        public abstract Task<TSession> GetSessionAsync(TKey sessionId, CancellationToken cancellationToken = default);
        public abstract Task<TSession> GetSessionBySidAsync(string sid, CancellationToken cancellationToken = default);
        public abstract Task<IEnumerable<Claim>> GetClaimsAsync(string sid, CancellationToken cancellationToken = default);
        public abstract Task<SessionCreateResult> CreateSessionAsync(ClaimsPrincipal principal, CancellationToken cancellationToken = default);
        public abstract Task<string> GetSidBySessionIdAsync(string sessionId, CancellationToken cancellationToken = default);

        public virtual Task UpdateSessionActivityAsync(TSession session, ClaimsPrincipal principal, CancellationToken cancellationToken = default)
            => UpdateSessionActivityInnerAsync(session, principal, cancellationToken);

        public virtual async Task<bool> IsSessionExpiredAsync(TSession session, CancellationToken cancellationToken = default)
        {
            var expirationTime = await GetExpirationTimeAsync(session, cancellationToken);
            return expirationTime.HasValue && expirationTime.Value <= await DbDateTime.UtcNowAsync(cancellationToken);
        }

        public virtual async Task RemoveSessionAsync(TSession session, CancellationToken cancellationToken = default)
        {
            Logger.LogInformation("Удаление сессии {sessionId}", GetId(session));
            await RemoveSessionInnerAsync(session, cancellationToken);
        }
    }

    public interface IOSIdentityChecker
    {
        Task<string> GetUserPrincipalNameAsync(string osUserName, CancellationToken cancellationToken = default);
    }

    /// <summary>Заглушка каталога: DOMAIN\name -> name@domain.</summary>
    public class OSIdentityCheckerStub : IOSIdentityChecker
    {
        public Task<string> GetUserPrincipalNameAsync(string osUserName, CancellationToken cancellationToken = default)
        {
            var parts = osUserName?.Split('\\', 2);
            return Task.FromResult(parts is { Length: 2 } ? $"{parts[1]}@{parts[0].ToLowerInvariant()}" : osUserName);
        }
    }

    public interface IHttpIdentityHelper
    {
        /// <summary>Переносит сессию текущего пользователя в исходящий межсерверный запрос.</summary>
        Task AddIdentityAsync(HttpRequestMessage message, CancellationToken cancellationToken = default);
    }

    public class HttpIdentityHelperBaseDependencies(IHttpContextAccessor contextAccessor)
    {
        public IHttpContextAccessor ContextAccessor { get; } = contextAccessor;
    }

    public abstract class HttpIdentityHelperBase(HttpIdentityHelperBaseDependencies deps) : IHttpIdentityHelper
    {
        protected abstract string SessionCookieName { get; }
        protected abstract Task<string> GetSessionCookieAsync(string sessionId, CancellationToken cancellationToken = default);
        protected abstract void TryAddToHeaders(HttpRequestMessage message, string sessionCookie);

        public async Task AddIdentityAsync(HttpRequestMessage message, CancellationToken cancellationToken = default)
        {
            var context = deps.ContextAccessor.HttpContext;
            var sessionId = context.User.GetBrirariaSessionId();
            var sessionCookie = sessionId != null
                ? await GetSessionCookieAsync(sessionId, cancellationToken)
                : context.Request.Cookies[SessionCookieName];
            if (!string.IsNullOrEmpty(sessionCookie))
                TryAddToHeaders(message, sessionCookie);
        }
    }
}

namespace Briraria.Platform.Identity.Localization
{
    public static class CommonErrors
    {
        public const string USER_LOCKED_OUT = "Учётная запись пользователя заблокирована";
        public const string INVALID_LOGIN = "Неверное имя пользователя или пароль";
    }
}

namespace Briraria.Platform.Hosting.Module
{
    public interface IModule
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
        void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env);
    }
}
