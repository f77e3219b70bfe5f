// Заглушка платформы производителя: регистрация служб платформы и схем сессионных cookie.
using System.Security.Claims;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Delo.Platform.Storage.Services.Prot;
using Briraria.Platform.AppCache;
using Briraria.Platform.AppSettings;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Host.Module.Options;
using Briraria.Platform.Identity.Auth.Module.Extensions;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Licensing.Abstractions;
using LazyCache;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Identity.Module.Extensions
{
    public static class PlatformIdentityExtensions
    {
        public static IServiceCollection AddDefaultPlatformIdentity(this IServiceCollection services, bool registerFactories, IConfiguration configuration)
        {
            if (registerFactories)
            {
                services.AddDbContext<DataContext>(o => o.UseNpgsql(configuration.GetConnectionString("Delo")));
                services.AddScoped<IDataContext>(p => p.GetRequiredService<DataContext>());
                services.AddScoped<IDataContextCaching>(p => p.GetRequiredService<DataContext>());
            }
            services.AddHttpContextAccessor();
            services.AddSingleton<IAppCache>(_ => new CachingService());
            services.AddOptions<BrirariaOptions>();
            services.AddSingleton<BaseCachingServiceDependencies>();
            services.AddSingleton<IAppSettingsService, AppSettingsService>();
            services.AddScoped<IDbDateTime, DbDateTimeService>();
            services.AddScoped<DataContextHelperService>();
            services.AddScoped<UserCachingService>();
            services.AddScoped<SysParmsCachingService>();
            services.AddScoped<ExtProtHelperService>();
            services.AddScoped<BrirariaIdentityManagerDependencies>();
            services.AddSingleton<HttpIdentityHelperBaseDependencies>();
            services.AddScoped<Functional.IRemoteSettingsExtractor, Functional.RemoteAuthSettingsExtractor>();
            services.AddSingleton<IOSIdentityChecker, OSIdentityCheckerStub>();
            services.AddSingleton<ILicenseComplianceChecker, LicenseComplianceCheckerStub>();
            services.AddSingleton<ISystemNameService, SystemNameServiceStub>();
            return services;
        }

        /// <summary>
        /// BrirariaSession: значение cookie - Sid сессии, тикет восстанавливается из ISessionManagerBase;
        /// BrirariaTempSession: временная сессия для выполнения условий входа; политики авторизации.
        /// </summary>
        public static AuthenticationBuilder AddBrirariaWorkCookieSession(this AuthenticationBuilder builder, IConfiguration configuration, Type eventsType)
        {
            builder.Services.AddScoped(eventsType, p =>
            {
                var events = (CookieAuthenticationEvents)ActivatorUtilities.CreateInstance(p, eventsType);
                events.OnRedirectToLogin = Unauthorized;
                events.OnRedirectToAccessDenied = Forbidden;
                return events;
            });
            var sessionCookieName = configuration["Authentication:SessionCookieName"] ?? "BrirariaSession";
            // схема по умолчанию: обычная сессия, если есть её cookie, иначе временная
            builder.AddPolicyScheme("BrirariaAnySession", null, o => o.ForwardDefaultSelector = context =>
                context.Request.Cookies.ContainsKey(sessionCookieName) ? "BrirariaSession" : "BrirariaTempSession");
            builder.AddCookie("BrirariaSession", o =>
            {
                o.Cookie.Name = sessionCookieName;
                o.EventsType = eventsType;
            });
            builder.Services.AddOptions<CookieAuthenticationOptions>("BrirariaSession")
                .Configure<IHttpContextAccessor>((o, accessor) => o.TicketDataFormat = new SessionTicketDataFormat(accessor));
            builder.AddCookie("BrirariaTempSession", o =>
            {
                o.Cookie.Name = "BrirariaTempSession";
                o.Events.OnRedirectToLogin = Unauthorized;
                o.Events.OnRedirectToAccessDenied = Forbidden;
            });
            builder.Services.AddAuthorizationBuilder()
                .AddPolicy("BrirariaAnySchemaPolicy", p => p.AddAuthenticationSchemes("BrirariaTempSession", "BrirariaSession").RequireAuthenticatedUser())
                .AddPolicy("BrirariaTmpSchemaPolicy", p => p.AddAuthenticationSchemes("BrirariaTempSession").RequireAuthenticatedUser())
                .AddPolicy("BrirariaRegularSchemaPolicy", p => p.AddAuthenticationSchemes("BrirariaSession").RequireAuthenticatedUser());
            return builder;
        }

        private static Task Unauthorized(RedirectContext<CookieAuthenticationOptions> context)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            if (context.HttpContext.Items.TryGetValue(HttpContextAuthExtensions.MessageKey, out var message))
                context.Response.Headers["X-Briraria-Session"] = message?.ToString();
            return Task.CompletedTask;
        }

        private static Task Forbidden(RedirectContext<CookieAuthenticationOptions> context)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
    }

    /// <summary>Cookie BrirariaSession хранит Sid; утверждения берутся у менеджера сессий.</summary>
    internal class SessionTicketDataFormat(IHttpContextAccessor accessor) : ISecureDataFormat<AuthenticationTicket>
    {
        private ISessionManagerBase SessionManager => accessor.HttpContext.RequestServices.GetRequiredService<ISessionManagerBase>();

        public string Protect(AuthenticationTicket data) => Protect(data, null);

        public string Protect(AuthenticationTicket data, string purpose)
            => SessionManager.GetSidBySessionIdAsync(data.Principal.GetBrirariaSessionId()).GetAwaiter().GetResult();

        public AuthenticationTicket Unprotect(string protectedText) => Unprotect(protectedText, null);

        public AuthenticationTicket Unprotect(string protectedText, string purpose)
        {
            var claims = SessionManager.GetClaimsAsync(protectedText).GetAwaiter().GetResult().ToList();
            return claims.Count == 0
                ? null
                : new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, "BrirariaSession")), "BrirariaSession");
        }
    }
}
