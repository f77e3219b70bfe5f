// Заглушка платформы производителя: базовый контроллер идентификации и маршруты входа/выхода платформы.
using System.Text.Json;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Host.Module.Options;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Identity.Model;
using Briraria.Platform.Identity.Module.Functional;
using Briraria.Platform.Settings.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Briraria.Platform.Identity.Module
{
    public enum UsePath
    {
        Internal,
        External
    }
}

namespace Briraria.Platform.Identity.Module.Functional
{
    /// <summary>Источник настроек внешнего провайдера: утверждение с идентификатором пользователя.</summary>
    public interface IRemoteSettingsExtractor
    {
        Task<string> GetClientClaimIdAsync(string externalProvider, CancellationToken cancellationToken = default);
    }

    /// <summary>ClientClaimId провайдера из настройки RemoteAuthSettings с ключом - именем провайдера.</summary>
    public class RemoteAuthSettingsExtractor(IAppSettingsService appSettingsService) : IRemoteSettingsExtractor
    {
        public async Task<string> GetClientClaimIdAsync(string externalProvider, CancellationToken cancellationToken = default)
            => string.IsNullOrEmpty(externalProvider)
                ? null
                : (await appSettingsService.GetAsync<RemoteAuthSettings>(externalProvider, cancellationToken))?.ClientClaimId;
    }
}

namespace Briraria.Platform.Identity.Module.Controllers
{
    public abstract class IdentityControllerBase(ILogger logger, IBrirariaIdentityManager identityManager, IOptions<BrirariaOptions> brirariaOptions)
        : Controller
    {
        protected ILogger Logger { get; } = logger;
        protected IBrirariaIdentityManager IdentityManager { get; } = identityManager;
        protected BrirariaOptions BrirariaOptions { get; } = brirariaOptions.Value;

        protected async Task<IActionResult> FixLoginConditionAsync(LoginConditionParamsModelBase model, CancellationToken cancellationToken = default)
        {
            var result = await IdentityManager.FixLoginConditionAsync(model, cancellationToken);
            return await RedirectToPageAsync(model.Code, result, model, rerouteStartPage: true, canSelectedDatabase: false, cancellationToken);
        }

        /// <summary>Журналирует операцию и отвечает стартовой страницей или ошибкой с адресом условия входа.</summary>
        protected async Task<IActionResult> RedirectToPageAsync(string code, BrirariaSignInResult result, ILoginModel model,
            bool rerouteStartPage, bool canSelectedDatabase, CancellationToken cancellationToken = default)
        {
            var userName = HttpContext.User.GetUserName() ?? (model as LoginInputModel)?.UserName;
            if (IdentityManager is IBrirariaIdentityManagerLogging logging)
            {
                if (result.IsSuccess)
                    await logging.WriteToLogAsync(code, userName, HttpContext.Items.ContainsKey(IdentityManagerKeys.RegularSignInKey), cancellationToken);
                else
                    await logging.WriteErrorToLogAsync(code, userName, null, result.Message, result.Code, cancellationToken);
            }
            if (!result.IsSuccess)
            {
                var error = new { success = false, message = result.Message, code = result.Code, redirectUrl = result.RedirectPath };
                return result.TemporarySignIn ? Ok(error) : BadRequest(error);
            }
            var redirectUrl = rerouteStartPage ? await IdentityManager.GetReturnUrlAsync(model, cancellationToken) : model.ReturnUrl();
            return Ok(new { success = true, redirectUrl });
        }

        protected string GetRedirectUriWithItems(string path, ILoginModel model, UsePath usePath)
        {
            var uri = $"{path}?items={Uri.EscapeDataString(JsonSerializer.Serialize(model.Items))}";
            return usePath == UsePath.External ? $"{Request.Scheme}://{Request.Host}{Request.PathBase}{uri}" : uri;
        }

        protected IActionResult IdentityChallenge(ILoginModel model, string redirectUri, IDictionary<string, string> items)
            => Challenge(new AuthenticationProperties(items) { RedirectUri = redirectUri }, model.ExternalProvider());

        public static async Task SetClientClaimIdAsync(IEnumerable<IRemoteSettingsExtractor> extractors, ILoginModel model,
            CancellationToken cancellationToken = default)
        {
            foreach (var extractor in extractors)
            {
                var claimId = await extractor.GetClientClaimIdAsync(model.ExternalProvider(), cancellationToken);
                if (!string.IsNullOrEmpty(claimId))
                {
                    model.Items["ClientClaimId"] = claimId;
                    return;
                }
            }
        }
    }

    internal static class IdentityManagerKeys
    {
        public const string RegularSignInKey = BrirariaIdentityManagerSession<object, long, object, long>.RegularSignInKey;
    }

    /// <summary>Вход и выход платформы (стенд-ин службы входа).</summary>
    [Route("account")]
    public class AccountController(ILogger<AccountController> logger, IBrirariaIdentityManager identityManager, IOptions<BrirariaOptions> brirariaOptions)
        : IdentityControllerBase(logger, identityManager, brirariaOptions)
    {
        [HttpPost("login")]
        public async Task<IActionResult> LoginAsync([FromBody] LoginInputModel model, CancellationToken cancellationToken = default)
            => await RedirectToPageAsync("Login", await IdentityManager.PasswordSignInAsync(model, cancellationToken), model,
                rerouteStartPage: true, canSelectedDatabase: false, cancellationToken);

        [Authorize(AuthenticationSchemes = "Negotiate")]
        [HttpPost("windows-login")]
        public async Task<IActionResult> WindowsLoginAsync([FromBody] LoginInputModel model, CancellationToken cancellationToken = default)
            => await RedirectToPageAsync("Login", await IdentityManager.WindowsSignInAsync(model, cancellationToken), model,
                rerouteStartPage: true, canSelectedDatabase: false, cancellationToken);

        [Authorize(Policy = "BrirariaAnySchemaPolicy")]
        [HttpPost("logout")]
        public async Task<IActionResult> LogoutAsync(CancellationToken cancellationToken = default)
        {
            await IdentityManager.SignOutAsync(cancellationToken);
            return await RedirectToPageAsync("Logout", BrirariaSignInResult.Success(), new LoginInputModel(),
                rerouteStartPage: false, canSelectedDatabase: false, cancellationToken);
        }
    }
}
