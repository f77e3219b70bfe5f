/*
 * Serves identity endpoints under identity/api for the signed-in user: checking, adding and
 * removing links to external providers, confirming login conditions, changing the password and
 * reading the language and theme. Several actions cast the injected identity manager to
 * BrirariaIdentityManagerDelo and call one operation on it. They then pass its result to
 * RedirectToPageAsync with an operation code and flags for start-page rerouting and database
 * selection. Binding takes two requests: Bind stores the user name, current scheme and a bind
 * marker in the model items and starts a challenge, and BindCallbackAsync rebuilds the model from
 * those items to finish the link. The three login-condition endpoints forward their body to
 * FixLoginConditionAsync.
 */
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Platform.Host.Module.Options;
using Briraria.Platform.Identity;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Identity.Model;
using Briraria.Platform.Identity.Module;
using Briraria.Platform.Identity.Module.Controllers;
using Briraria.Platform.Identity.Module.Functional;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Delo.Identity.Module.Areas.Auth.Controllers
{
	[Route("identity/api")]
	[Tags("Identity")]
	public class ApiController : IdentityControllerBase
	{
		/// <summary>
		/// Loads the caller by user name so that CurrentUser can be checked for external-id links.
		/// </summary>
		private readonly IUserManager<IUserCl, long> _userManager;
		/// <summary>
		/// Supplies the cached system parameters from which the language and theme are read.
		/// </summary>
		private readonly SysParmsCachingService _sysParmsCachingService;
		/// <summary>
		/// All registered remote settings extractors, handed to SetClientClaimIdAsync before a bind
		/// callback completes the link.
		/// </summary>
		private readonly IEnumerable<IRemoteSettingsExtractor> _remoteAuthSettingsExtractors;

		/// <summary>
		/// Operation code for the redirect after a bind callback, and also the key of the marker
		/// item set to "1" on the outgoing bind request.
		/// </summary>
		public const string BIND_EXTERNAL = "BindExternal";
		/// <summary>
		/// Operation code for the redirect after an unbind.
		/// </summary>
		public const string UNBIND_EXTERNAL = "UnbindExternal";

		public ApiController(
			ILogger<ApiController> logger,
			IBrirariaIdentityManager identityManager,
			IOptions<BrirariaOptions> brirariaOptions,
			IUserManager<IUserCl, long> userManager,
			SysParmsCachingService sysParmsCachingService,
			IEnumerable<IRemoteSettingsExtractor> remoteAuthSettingsExtractors) : base(logger, identityManager, brirariaOptions)
		{
			_userManager = userManager;
			_sysParmsCachingService = sysParmsCachingService;
			_remoteAuthSettingsExtractors = remoteAuthSettingsExtractors;
		}

		/// <summary>
		/// Проверяет, имеет ли пользователь привязку к определенному внешнему провайдеру.
		/// </summary>
		/// <param name="externalType">Тип внешнего провайдера.</param>
		/// <param name="cancellationToken"></param>
		[Authorize(Policy = "BrirariaAnySchemaPolicy")]
		[HttpGet("user-has-external-id")]
		[SwaggerOperation("Проверяет, имеет ли пользователь привязку к определенному внешнему провайдеру.")]
		public async Task<IActionResult> UserHasExternalIdAsync(string externalType, CancellationToken cancellationToken = default)
		{
			var userName = User.GetUserName();
			var res = await _userManager.LoadUserByUserNameAsync(userName, cancellationToken);
			// A failed load becomes an exception rather than a false answer, so false always means
			// the user was loaded but has no matching link.
			if (!res)
			{
				throw new InvalidOperationException($"{userName} is invalid");
			}
			// Compares ExternalType with ==, so the match must be exact; a user with no links
			// yields false.
			return Ok(_userManager.CurrentUser.UserAuthExternalIds.Any(p => p.ExternalType == externalType));
		}

		/// <summary>
		/// Удаляет все текущие сессии пользователя.
		/// </summary>
		/// <param name="data">Данные о подтверждении условий входа.</param>
		/// <param name="cancellationToken"></param>
		[Authorize(Policy = "BrirariaTmpSchemaPolicy")]
		[HttpPost("terminate")]
		[SwaggerOperation("Удаляет все текущие сессии пользователя.")]
		public async Task<IActionResult> TerminateAsync(
			[FromBody] LoginConditionParamsModelBase data,
			CancellationToken cancellationToken = default)
		{
			// TerminateAsync, LicenseTechWarningAsync and LicenseWarningAsync make the identical
			// call, so only the route differs between them.
			return await FixLoginConditionAsync(data, cancellationToken);
		}

		/// <summary>
		/// Обрабатывает предупреждение, полученное при проверке лицензии для технического пользователя.
		/// </summary>
		/// <param name="data">Данные о подтверждении условий входа.</param>
		/// <param name="cancellationToken"></param>
		[Authorize(Policy = "BrirariaTmpSchemaPolicy")]
		[HttpPost("license-tech-warning")]
		[SwaggerOperation("Обрабатывает предупреждение, полученное при проверке лицензии для технического пользователя.")]
		public async Task<IActionResult> LicenseTechWarningAsync(
			[FromBody] LoginConditionParamsModelBase data,
			CancellationToken cancellationToken = default)
		{
			return await FixLoginConditionAsync(data, cancellationToken);
		}

		/// <summary>
		/// Обрабатывает предупреждение, полученное при проверке лицензии.
		/// </summary>
		/// <param name="data">Данные о подтверждении условий входа.</param>
		/// <param name="cancellationToken"></param>
		[Authorize(Policy = "BrirariaTmpSchemaPolicy")]
		[HttpPost("license-warning")]
		[SwaggerOperation("Обрабатывает предупреждение, полученное при проверке лицензии.")]
		public async Task<IActionResult> LicenseWarningAsync(
			[FromBody] LoginConditionParamsModelBase data,
			CancellationToken cancellationToken = default)
		{
			return await FixLoginConditionAsync(data, cancellationToken);
		}

		/// <summary>
		/// Меняет пароль текущего пользователя.
		/// </summary>
		/// <param name="data">Данные для смены пароля.</param>
		/// <param name="cancellationToken"></param>
		[Authorize(Policy = "BrirariaRegularSchemaPolicy")]
		[HttpPost("change-password")]
		[SwaggerOperation("Меняет пароль текущего пользователя.")]
		public async Task<IActionResult> ChangePasswordRegularAsync(
			[FromBody] LoginConditionParamsChangePasswordModel data,
			CancellationToken cancellationToken = default)
		{
			// Read before the try so that the catch block can log the failure against this user.
			var userName = User.GetUserName();
			try
			{
				Logger.LogInformation("Смена пароля, пользователь - {userName}", userName);
				// A direct cast, so a manager of another type throws InvalidCastException, which
				// the catch below logs and rethrows.
				var manager = (BrirariaIdentityManagerDelo)IdentityManager;
				var result = await manager.ChangePasswordAsync(data, cancellationToken);
				// The password result is routed under the posted data.Code; the start page may be
				// rerouted, but database selection is not offered.
				return await RedirectToPageAsync(data.Code, result, data,
						rerouteStartPage: true, canSelectedDatabase: false, cancellationToken);
			}
			catch (Exception ex)
			{
				// Server error before/while change password
				if (IdentityManager is IBrirariaIdentityManagerLogging loggingManager)
				{
					// Logging applies only when the manager also implements
					// IBrirariaIdentityManagerLogging; in either case the exception is rethrown.
					await loggingManager.WriteErrorToLogAsync(
						data.Code,
						userName,
						ex,
						cancellationToken: cancellationToken);
				}
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

		/// <summary>
		/// Привязывает текущего пользователя к внешнему провайдеру.
		/// </summary>
		/// <param name="data">Данные для привязки.</param>
		[Authorize(Policy = "BrirariaAnySchemaPolicy")]
		[HttpPost("bind")]
		[SwaggerOperation("Привязывает текущего пользователя к внешнему провайдеру.")]
		public IActionResult Bind([FromBody] LoginExternalModel data)
		{
			// The caller's name and scheme go into the items so that they survive the round trip
			// through the external provider to bind-callback.
			data.Items.Add("BindUserName", HttpContext.User.GetUserName());
			data.Items.Add("BindCurrentScheme", HttpContext.User.Identity.AuthenticationType);
			data.Items.Add(BIND_EXTERNAL, "1");
			// Serialized after all three additions so the JSON carries them.
			var itemsJson = data.ModelItemsToJson();
			// The callback URL is built with the same items and the external path setting.
			var redirectUri = GetRedirectUriWithItems("/identity/api/bind-callback", data, UsePath.External);
			Logger.LogInformation("Привязка пользователя к внешнему провайдеру. Return URL for callback: {redirectUri}, externalProvider: {externalProvider}", redirectUri, data.ExternalProvider());
			// Starts the provider challenge and passes the items JSON in the challenge parameters
			// under the key "items".
			return IdentityChallenge(data, redirectUri, new Dictionary<string, string>
			{
				["items"] = itemsJson
			});
		}

		/// <summary>
		/// Привязывает текущего пользователя к внешнему провайдеру (обратный вызов).
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <param name="items">Данные из предыдущего запроса.</param>
		/// <param name="remoteError">Информация об ошибке (заполняется внешним провайдером).</param>
		[HttpGet("bind-callback")]
		[SwaggerOperation("Привязывает текущего пользователя к внешнему провайдеру (обратный вызов).")]
		public async Task<IActionResult> BindCallbackAsync(CancellationToken cancellationToken, string items = null, string remoteError = null)
		{
			Logger.LogDebug("Переадресация из внешнего провайдера");
			// An error reported by the provider ends the request with 400 and the raw error text.
			if (!string.IsNullOrEmpty(remoteError))
			{
				// Stays empty when no items came back, so the warning is still logged without a
				// provider name.
				var externalProvider = "";
				if (!string.IsNullOrEmpty(items))
				{
					var m = new LoginExternalModel();
					m.SetModelItemsFromJson(items);
					externalProvider = m.ExternalProvider();
				}
				Logger.LogWarning("Ошибка привязки через внешний провайдер {externalProvider}: {remoteError}", externalProvider, remoteError);
				return BadRequest(remoteError);
			}
			var model = new LoginExternalModel();
			// Restores the items that Bind serialized, including BindUserName, BindCurrentScheme
			// and the bind marker.
			model.SetModelItemsFromJson(items);
			var manager = (BrirariaIdentityManagerDelo)IdentityManager;
			// Sets the client claim id on the model from the registered extractors before the bind
			// is attempted.
			await IdentityControllerBase.SetClientClaimIdAsync(_remoteAuthSettingsExtractors, model, cancellationToken);
			var res = await manager.OpenIdBindAsync(model, cancellationToken);
			// Unlike unbind, this redirect reroutes the start page and may offer database
			// selection.
			return await RedirectToPageAsync(BIND_EXTERNAL, res, model,
					rerouteStartPage: true, canSelectedDatabase: true, cancellationToken);
		}

		/// <summary>
		/// Отвязывает текущего пользователя от внешнего провайдера.
		/// </summary>
		/// <param name="data">Данные для отвязки.</param>
		/// <param name="cancellationToken">Токен для отмены операции.</param>
		[Authorize(Policy = "BrirariaAnySchemaPolicy")]
		[HttpPost("unbind")]
		[SwaggerOperation("Отвязывает текущего пользователя от внешнего провайдера.")]
		public async Task<IActionResult> UnbindAsync([FromBody] LoginExternalModel data, CancellationToken cancellationToken = default)
		{
			var manager = (BrirariaIdentityManagerDelo)IdentityManager;
			Logger.LogInformation("Отвязка пользователя {userName} от внешнего провайдера. externalProvider: {externalProvider}",
						User.GetUserName(),
						data.ExternalProvider());
			// Only the provider name from the posted body is passed to the manager.
			var res = await manager.OpenIdUnbindAsync(data.ExternalProvider(), cancellationToken);
			// After unbinding, the start page is not rerouted and no database selection is
			// offered.
			return await RedirectToPageAsync(UNBIND_EXTERNAL, res, data,
					rerouteStartPage: false, canSelectedDatabase: false, cancellationToken);
		}

		/// <summary>
		/// Возвращает текущий язык и тему (дизайн).
		/// </summary>
		/// <param name="cancellationToken"></param>
		[HttpGet("theme-and-language")]
		[SwaggerOperation("Возвращает текущий язык и тему (дизайн).")]
		public async Task<IActionResult> ThemeAndLanguage(CancellationToken cancellationToken = default)
		{
			// Read through the caching service, so repeated calls reuse the cached system
			// parameters.
			var sysParms = await _sysParmsCachingService.GetOrAddAsync(cancellationToken);
			// The JSON text is built by hand and returned as a string; for example, language "ru"
			// and theme "dark" give {"language": "ru", "theme": "dark"}.
			var result = $"{{\"language\": \"{sysParms.Language()}\", \"theme\": \"{sysParms.Theme()}\"}}";
			return Ok(result);
		}
	}
}
