/*
 * Authenticates each request by reading a session cookie, resolving it through the session cache,
 * and rejecting missing or expired sessions by deleting the cookie. Live sessions get their
 * last-activity time refreshed, and a claims principal is built from the cached user. Sign-in
 * writes the session's Sid into the cookie and adds no-cache headers; sign-out deletes the cookie
 * with the same builder options. The static dictionary is shared by every handler instance in the
 * process, so at most one activity update runs per session id at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Platform.Identity;
using Briraria.Platform.Identity.Auth.Module.Extensions;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Licensing.Localization;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Extensions;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Briraria.Delo.Identity.Module.Authentication {
	/// <summary>
	/// Класс, определяющий алгоритм аутентификации пользователей.
	/// </summary>
	/// <remarks>
	/// Claim eosdeloapp добавляется для отслеживания приложения, породившего данную сессию.
	/// </remarks>
	public class BrirariaSessionCookieAuthenticationHandler : SignInAuthenticationHandler<BrirariaSessionCookieAuthenticationOptions> {
		/// <summary>
		/// Гарантирует синхронность вызовов, посвященных обновлению сессии.
		/// </summary>
		private static readonly ConcurrentDictionary<long, bool> _sessionsForUpdate =
			new ConcurrentDictionary<long, bool>();

		/// <summary>
		/// ApplyHeaders uses these two values so the sign-in response that carries the cookie is
		/// not cached; the epoch Expires date marks it as already stale.
		/// </summary>
		private const string HeaderValueNoCache = "no-cache";
		private const string HeaderValueEpocDate = "Thu, 01 Jan 1970 00:00:00 GMT";

		/// <summary>
		/// The session manager checks expiry, updates activity, removes sessions and looks them up
		/// by numeric id; the caching services resolve the cookie string to a session and the user
		/// number to a user.
		/// </summary>
		private readonly ISessionManager<IWapiSession, long> _sessionManager;
		private readonly UserCachingService _userCachingService;
		private readonly WapiSessionCachingService _wapiSessionCachingService;

		public BrirariaSessionCookieAuthenticationHandler(
			IOptionsMonitor<BrirariaSessionCookieAuthenticationOptions> options,
			ILoggerFactory logger,
			UrlEncoder encoder,
			ISessionManager<IWapiSession, long> sessionManager,
			UserCachingService userCachingService,
			WapiSessionCachingService wapiSessionCachingService
			)
			: base( options, logger, encoder ) {
			this._sessionManager = sessionManager;
			this._userCachingService = userCachingService;
			this._wapiSessionCachingService = wapiSessionCachingService;
		}

		/// <summary>
		/// Добавляет в исходящий запрос заголовки для предотвращения работы системы кэширования.
		/// </summary>
		private void ApplyHeaders(  ) {
			Logger.LogDebug( "Добавление заголовков ответа" );
			Response.Headers[HeaderNames.CacheControl] = HeaderValueNoCache;
			Response.Headers[HeaderNames.Pragma] = HeaderValueNoCache;
			Response.Headers[HeaderNames.Expires] = HeaderValueEpocDate;
		}


		protected override async Task<AuthenticateResult> HandleAuthenticateAsync(  ) {
			Logger.LogDebug( "Аутентификация. CookieName: '{1}'.", Options.CookieBuilder.Name );

			// поиск сессионного куки
			var sessionId = Context.Request.Cookies.FirstOrDefault( p => p.Key == Options.CookieBuilder.Name ).Value;
			// A cookie that is present but empty is treated the same as no cookie.
			if ( string.IsNullOrEmpty( sessionId ) ) {
				Logger.LogInformation( "Сессионная куки не найдена" );
				Context.SetNoSessionCookieMessage();
				return AuthenticateResult.NoResult();
			}
			
			// поиск сессии
			IWapiSession session = await _wapiSessionCachingService.GetWapiSessionAsync( sessionId );
			// Signing out of this scheme runs HandleSignOutAsync, which deletes the cookie so the
			// browser stops sending an unknown id.
			if ( null == session ) {
				Logger.LogInformation( "Сессия не найдена" );
				Context.SetNoSessionMessage();

				// таким образом мы удаляем сессионное куки
				await Context.SignOutAsync( "BrirariaSession" );

				return AuthenticateResult.NoResult();
			}

			// An expired session is also removed from the store, and the result is Fail rather
			// than NoResult.
			if ( await _sessionManager.IsSessionExpiredAsync( session ) ) {
				Context.SetNoSessionMessage();
	 
	 			// таким образом мы удаляем сессионное куки
				await Context.SignOutAsync( "BrirariaSession" );
	 			await _sessionManager.RemoveSessionAsync( session );
	 
	 			return AuthenticateResult.Fail( "Session Expired" );
	 		}
	 
			// обновление последней активности
			if ( _sessionsForUpdate.TryAdd( session.IslSid.Value, true ) ) {
				// Only the request whose TryAdd succeeded gets here; concurrent requests for the
				// same IslSid skip the update and go on with the session they already read.
				try {
					// The session is read again so the activity update works on the current cached
					// state.
					session = await _wapiSessionCachingService.GetWapiSessionAsync(sessionId);

					try {
						await _sessionManager.UpdateSessionActivityAsync( session, Context.User );
					}
					catch ( BusinessLogicException ex ) {
						// тихонько пропускаем случай, когда сессия была уже убита другой нитью
						if ( ex.GetCode() != LicenseLoc.LIC10 ) {
							throw;
						}
					}
				}
				finally {
					// Releasing the id in finally keeps an exception from leaving it in the
					// dictionary, which would block every later update for that session.
					_sessionsForUpdate.Remove( session.IslSid.Value, out _);
				}
			}
	 
			// создание пользователя
			User user = await _userCachingService.GetUserAsync( session.Uisn );
			ICollection<Claim> claims = new List<Claim>{
				new( ClaimTypes.NameIdentifier, session.Uisn.ToString() ),
				new( "http://schemas.briraria.ru/platform/identity/claims/eossessionid", session.IslSid.ToString() ),
				new( ClaimTypes.Name, user.UserCl.ClassifName )
			};
			// The application claim is added only when the session records a non-blank App.
			if ( !string.IsNullOrWhiteSpace( session.App ) )
			{
				claims.Add(new("http://schemas.briraria.ru/platform/identity/claims/eosdeloapp", session.App));
			}

			// Scheme.Name becomes the identity's authentication type, which HandleSignInAsync
			// compares against "BrirariaSession".
			ClaimsPrincipal principal = new( new ClaimsIdentity( claims, Scheme.Name ) );
			AuthenticationTicket ticket = new( principal, Scheme.Name );

			Logger.LogDebug( "Сессионный тикет успешно получен" );

			// успешный тикет
			return AuthenticateResult.Success( ticket );
		}


		protected override async Task HandleSignInAsync( ClaimsPrincipal user, AuthenticationProperties properties ) {
			Logger.LogDebug( "Вход в систему" );

			if ( null == user ) {
				throw new ArgumentNullException( nameof( user ) );
			}

			// Principals of any other authentication type return without writing a cookie or
			// headers.
			if ( "BrirariaSession" != user.Identity.AuthenticationType ) {
				return;
			}

			var options = Options.CookieBuilder.Build(Context);

			string token = user.GetBrirariaSessionId();
			// The session-id claim must be numeric: "42" gives 42, while a non-numeric value makes
			// Convert throw.
			long islSid = Convert.ToInt64(token);

			var session = await _sessionManager.GetSessionAsync(islSid);
			// The cookie stores the session's Sid string, not the numeric id, because
			// HandleAuthenticateAsync looks sessions up by this string.
			string cookieId = session.Sid;

			Logger.LogDebug( "Создание куки. Path: {0}", options.Path );

			Context.Response.Cookies.Append( Options.CookieBuilder.Name, cookieId, options );
			ApplyHeaders(  );
	 
			Logger.LogDebug( "Вход в систему завершён" );
		}


		protected override Task HandleSignOutAsync( AuthenticationProperties properties ) {
			var options = Options.CookieBuilder.Build( Context );
			// The builder options are built the same way as in HandleSignInAsync, so the path used
			// for deletion matches the path used when the cookie was appended.
			Context.Response.Cookies.Delete( Options.CookieBuilder.Name, options );

			return Task.CompletedTask;
		}
	}
}
