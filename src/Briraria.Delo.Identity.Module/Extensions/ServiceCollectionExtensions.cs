/*
 * Registers the Delo identity services on top of the platform defaults. The platform registration
 * runs first, so the Delo implementations added later with AddScoped are the ones resolved when a
 * single service is requested, while the TryAddScoped entries only apply if nothing registered
 * that interface earlier. It also binds application info and forwarded-header options, and builds
 * a time logger for the session manager with a fixed one-hour timeout.
 */
using System;
using Briraria.Delo.Identity.Module.Code;
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Platform.AppCache;
using Briraria.Platform.Identity;
using Briraria.Platform.Identity.Module.Extensions;
using Briraria.Platform.Logging;
using Briraria.Platform.Logging.Options;
using LazyCache;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Briraria.Delo.Identity.Module.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddIdentityServices(
            this IServiceCollection services,
            IConfiguration configuration,
            bool registerFactories = true)
        {
            services.AddDefaultPlatformIdentity(registerFactories, configuration);

            services.AddScoped<IUserManager<IUserCl, long>, UserManagerDelo>();
            services.AddScoped<IBrirariaIdentityManager, BrirariaIdentityManagerDelo>();
            services.AddScoped<ISessionManager<IWapiSession, long>, SessionManagerDelo>();
            // ISessionManagerBase resolves to the same scoped instance as the typed session
            // manager, so both interfaces share one object per scope.
            services.AddScoped<ISessionManagerBase>(
                p => p.GetRequiredService<ISessionManager<IWapiSession, long>>());
            
            services.TryAddScoped<IStartPageRouteSelector, StartPageRouteSelectorBase>();
            services.TryAddScoped<ISessionCollisionChecker, SessionCollisionCheckerDelo>();

            services.Configure<BrirariaApplicationInfo>(configuration.GetSection("ApplicationInfo"));

            // Every forwarded header kind is processed, so values sent by a proxy replace the
            // connection's own.
            services.Configure<ForwardedHeadersOptions>(c => { c.ForwardedHeaders = ForwardedHeaders.All; });

            services.AddSingleton<ISystemIdentityCfgDelo, SystemIdentityCfgDelo>();

            services.AddSingleton<WapiSessionCachingService>();
            // The invalidator interface is forwarded to the same singleton caching service instead
            // of creating a second instance.
            services.AddSingleton<ICachingServiceInvalidator<IDataContext>>(p => p.GetRequiredService<WapiSessionCachingService>());
            
            services.AddSingleton<IHttpIdentityHelper, HttpIdentityHelper>();

            // The options are built once outside the factory; TimeSpan.FromHours(1).TotalHours
            // yields 1.0, so HoursTimeout is one hour.
            var options = Options.Create(new TimeLoggerOptions
            {
                HoursTimeout = TimeSpan.FromHours(1).TotalHours
            });
            services.AddSingleton(provider =>
                new TimeLogger<SessionManagerDelo>(options, provider.GetRequiredService<ILogger<SessionManagerDelo>>()));


            return services;
        }
    }
}
