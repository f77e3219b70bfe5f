// Заглушка платформы производителя: схемы вместо Kerberos/Negotiate и внешнего OpenID-провайдера (службы входа не воссоздаются).
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Briraria.Platform.Identity.Module.Authentication
{
    /// <summary>"Negotiate": имя пользователя ОС берётся из заголовка "Authorization: Negotiate DOMAIN\name".</summary>
    public class NegotiateStandInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var header = Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AuthenticateResult.NoResult());
            // The name is taken as plain header text with no Kerberos or NTLM token exchange or
            // validation, unlike the ASP.NET Core Negotiate handler, which identifies the user
            // from the token.
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, header["Negotiate ".Length..].Trim())], Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.StatusCode = 401;
            Response.Headers.WWWAuthenticate = "Negotiate";
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Внешний провайдер: вызов отправляет на /external-provider/{схема}/authorize, где вызывающий называет
    /// внешний идентификатор (externalId) или ошибку (error); провайдер возвращает на RedirectUri.
    /// </summary>
    public class ExternalProviderStandInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync() => Task.FromResult(AuthenticateResult.NoResult());

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.Redirect($"{Request.PathBase}/external-provider/{Scheme.Name}/authorize?redirect_uri={Uri.EscapeDataString(properties.RedirectUri)}");
            return Task.CompletedTask;
        }
    }
}
