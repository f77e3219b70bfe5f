// Заглушка платформы производителя: расширения моделей входа, утверждений и HTTP-контекста.
using System.Security.Claims;
using Briraria.Platform.Identity.Model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Briraria.Platform.Identity.Extensions
{
    public static class LoginModelExtensions
    {
        private static string Item(ILoginModel model, string key) => model.Items != null && model.Items.TryGetValue(key, out var value) ? value : null;

        public static string ReturnUrl(this ILoginModel model) => Item(model, "ReturnUrl");

        public static string ExternalProvider(this ILoginModel model) => Item(model, "ExternalProvider");

        public static string ClientClaimId(this ILoginModel model) => Item(model, "ClientClaimId");
    }

    public static class ClaimsPrincipalExtensions
    {
        public const string SessionIdClaim = "http://schemas.briraria.ru/platform/identity/claims/eossessionid";
        public const string AppClaim = "http://schemas.briraria.ru/platform/identity/claims/eosdeloapp";

        public static string GetUserName(this ClaimsPrincipal principal) => principal.GetUserName(i => i.IsAuthenticated);

        public static string GetUserName(this ClaimsPrincipal principal, Func<ClaimsIdentity, bool> predicate)
            => principal?.Identities.FirstOrDefault(predicate)?.Name;

        public static string GetUserIdAny(this ClaimsPrincipal principal) => principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        public static string GetApp(this ClaimsPrincipal principal) => principal.FindFirst(AppClaim)?.Value;

        public static string GetBrirariaSessionId(this ClaimsPrincipal principal) => principal.FindFirst(SessionIdClaim)?.Value;

        public static string GetClaimValue(this AuthenticationTicket ticket, string claimType) => ticket?.Principal.FindFirst(claimType)?.Value;
    }

    public static class HttpContextExtensions
    {
        /// <summary>Адрес этого сервера приложений (локальный адрес и порт соединения).</summary>
        public static string GetBackendAddress(this HttpContext context)
            => context.Connection.LocalIpAddress != null
                ? $"{context.Connection.LocalIpAddress}:{context.Connection.LocalPort}"
                : context.Request.Host.Value;
    }
}

namespace Briraria.Platform.Identity.Auth.Module.Extensions
{
    public static class HttpContextAuthExtensions
    {
        public const string MessageKey = "BrirariaSessionMessage";

        public static void SetNoSessionCookieMessage(this HttpContext context) => context.Items[MessageKey] = "NO_SESSION_COOKIE";

        public static void SetNoSessionMessage(this HttpContext context) => context.Items[MessageKey] = "NO_SESSION";
    }
}
