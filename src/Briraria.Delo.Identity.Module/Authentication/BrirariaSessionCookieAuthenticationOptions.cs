using System;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace Briraria.Delo.Identity.Module.Authentication {
	/// <summary>
	/// Описывает конфигурационные параметры механизма аутентификации BrirariaSessionCookieAuthenticationHandler.
	/// </summary>
	public class BrirariaSessionCookieAuthenticationOptions : AuthenticationSchemeOptions {
		/// <summary>
		/// Абсолютный интервал времени, в течение которого закэшированные сессии считаются актуальными.
		/// </summary>
		public TimeSpan CacheAbsoluteExpirationRelativeToNow { get; set; }

        /// <summary>
        /// Настройки сессионного куки.
        /// </summary>
        public CookieBuilder CookieBuilder { get; set; }
    }
}
