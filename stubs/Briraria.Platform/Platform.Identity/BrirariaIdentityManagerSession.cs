// Заглушка платформы производителя: вход по паролю и Windows, условия входа, временная сессия, выход.
using System.Security.Claims;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Identity.Localization;
using Briraria.Platform.Identity.Model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Briraria.Platform.Identity
{
    public interface IBrirariaIdentityManager
    {
        Task<string> GetReturnUrlAsync(ILoginModel model, CancellationToken cancellationToken = default);
        Task<BrirariaSignInResult> PasswordSignInAsync(LoginInputModel model, CancellationToken cancellationToken = default);
        Task<BrirariaSignInResult> WindowsSignInAsync(LoginInputModel model, CancellationToken cancellationToken = default);
        Task<BrirariaSignInResult> FixLoginConditionAsync(LoginConditionParamsModelBase model, CancellationToken cancellationToken = default);
        Task SignOutAsync(CancellationToken cancellationToken = default);
    }

    public interface IBrirariaIdentityManagerLogging
    {
        Task WriteToLogAsync(string code, string userName, bool isRegularSession = false, CancellationToken cancellationToken = default);
        Task WriteErrorToLogAsync(string code, string userName, Exception ex, string errorMessage = null, string errorCode = null,
            CancellationToken cancellationToken = default);
    }

    public class BrirariaIdentityManagerDependencies(IHttpContextAccessor contextAccessor)
    {
        public IHttpContextAccessor ContextAccessor { get; } = contextAccessor;
    }

    public abstract class BrirariaIdentityManagerSession<TUser, TKey, TSession, TSessionKey> : IBrirariaIdentityManager
    {
        public const string SessionScheme = "BrirariaSession";
        public const string TempSessionScheme = "BrirariaTempSession";
        public const string ExternalScheme = "BrirariaExternal";
        /// <summary>Признак в HttpContext.Items: запрос завершился созданием обычной сессии.</summary>
        public const string RegularSignInKey = "BrirariaRegularSignIn";

        private readonly BrirariaIdentityManagerDependencies _deps;

        protected BrirariaIdentityManagerSession(IUserManager<TUser, TKey> userManager, BrirariaIdentityManagerDependencies deps,
            ISessionManager<TSession, TSessionKey> sessionManager)
        {
            UserManager = userManager;
            SessionManager = sessionManager;
            _deps = deps;
        }

        protected IUserManager<TUser, TKey> UserManager { get; }
        protected ISessionManager<TSession, TSessionKey> SessionManager { get; }
        protected HttpContext Context => _deps.ContextAccessor.HttpContext;
        protected virtual string LoginPath => "/identity/login";
        protected virtual bool PublicSessionCookieEnabled => false;

        protected virtual Task<string> GetOsUserNameAsync(CancellationToken cancellationToken = default) => Task.FromResult(Context.User.GetUserName());

        protected virtual Task<BrirariaSignInResult> ValidateLoginAsync(CancellationToken cancellationToken = default) => Task.FromResult(BrirariaSignInResult.Success());

        protected virtual Task<BrirariaSignInResult> FixLoginConditionInnerAsync(LoginConditionParamsModelBase loginConditionParams,
            CancellationToken cancellationToken = default) => Task.FromResult(BrirariaSignInResult.Success());

        public virtual Task<string> GetReturnUrlAsync(ILoginModel model, CancellationToken cancellationToken = default) => Task.FromResult(model.ReturnUrl());

        public async Task<BrirariaSignInResult> PasswordSignInAsync(LoginInputModel model, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(model.UserName) || string.IsNullOrEmpty(model.Password)
                || !await UserManager.LoadUserByUserNameAsync(model.UserName, cancellationToken)
                || await UserManager.CheckPasswordAsync(model.Password, cancellationToken) != 0)
            {
                return BrirariaSignInResult.Fail(CommonErrors.INVALID_LOGIN, "INVALID_LOGIN");
            }
            return await SignInCurrentUserAsync(model, cancellationToken);
        }

        public async Task<BrirariaSignInResult> WindowsSignInAsync(LoginInputModel model, CancellationToken cancellationToken = default)
        {
            var osUserName = await GetOsUserNameAsync(cancellationToken);
            if (string.IsNullOrEmpty(osUserName) || !await UserManager.LoadUserByOsUserNameAsync(osUserName, cancellationToken))
            {
                return BrirariaSignInResult.Fail(CommonErrors.INVALID_LOGIN, "INVALID_LOGIN");
            }
            model.UserName = UserManager.GetUserName();
            return await SignInCurrentUserAsync(model, cancellationToken);
        }

        public async Task<BrirariaSignInResult> FixLoginConditionAsync(LoginConditionParamsModelBase model, CancellationToken cancellationToken = default)
        {
            var userName = Context.User.GetUserName(i => i.AuthenticationType == TempSessionScheme);
            if (!await UserManager.LoadUserByUserNameAsync(userName, cancellationToken))
            {
                return BrirariaSignInResult.Fail(CommonErrors.INVALID_LOGIN, "INVALID_LOGIN");
            }
            var result = await FixLoginConditionInnerAsync(model, cancellationToken);
            if (!result.IsSuccess)
            {
                return result;
            }
            await Context.SignOutAsync(TempSessionScheme);
            return await SignInCurrentUserAsync(model, cancellationToken);
        }

        /// <summary>Проверки входа, затем обычная сессия; условие входа с адресом - временная сессия.</summary>
        private async Task<BrirariaSignInResult> SignInCurrentUserAsync(ILoginModel model, CancellationToken cancellationToken)
        {
            var result = await ValidateLoginAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                if (result.TemporarySignIn)
                    await TemporarySignInAsync(TempSessionScheme, model, result.Code, cancellationToken);
                return result;
            }
            var created = await SessionManager.CreateSessionAsync(new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, UserManager.GetUserId().ToString())], SessionScheme)), cancellationToken);
            var sid = await SessionManager.GetSidBySessionIdAsync(created.SessionId, cancellationToken);
            var principal = new ClaimsPrincipal(new ClaimsIdentity(await SessionManager.GetClaimsAsync(sid, cancellationToken), SessionScheme));
            await Context.SignInAsync(SessionScheme, principal);
            Context.User = principal;
            Context.Items[RegularSignInKey] = true;
            return result;
        }

        protected async Task TemporarySignInAsync(string scheme, ILoginModel model, string code, CancellationToken cancellationToken = default)
        {
            var identity = new ClaimsIdentity([
                new Claim(ClaimTypes.NameIdentifier, UserManager.GetUserId().ToString()),
                new Claim(ClaimTypes.Name, UserManager.GetUserName())], scheme);
            if (code != null)
                identity.AddClaim(new Claim("http://schemas.briraria.ru/platform/identity/claims/logincondition", code));
            await Context.SignInAsync(scheme, new ClaimsPrincipal(identity));
        }

        /// <summary>Внешняя учётная запись, с которой вернулся провайдер.</summary>
        protected async Task<AuthenticationTicket> GetOpenIdLoginInfoAsync(string externalProvider, CancellationToken cancellationToken = default)
        {
            var result = await Context.AuthenticateAsync(ExternalScheme);
            await Context.SignOutAsync(ExternalScheme);
            return result.Succeeded && result.Properties.Items.TryGetValue("provider", out var provider) && provider == externalProvider
                ? result.Ticket
                : null;
        }

        public async Task SignOutAsync(CancellationToken cancellationToken = default)
        {
            var sessionId = Context.User.GetBrirariaSessionId();
            if (sessionId != null)
            {
                var session = await SessionManager.GetSessionBySidAsync(await SessionManager.GetSidBySessionIdAsync(sessionId, cancellationToken), cancellationToken);
                if (session != null)
                    await SessionManager.RemoveSessionAsync(session, cancellationToken);
            }
            await Context.SignOutAsync(SessionScheme);
            await Context.SignOutAsync(TempSessionScheme);
        }
    }
}
