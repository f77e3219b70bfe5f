/*
 * Registers the identity module's services and its cookie-based authentication scheme with the
 * host. ConfigureServices adds the identity services, then registers two groups of app-settings
 * types: five through the default-logic extension and two through a separately constructed mapping
 * part. Configure adds no middleware. ConfigureAuthenticationServices attaches the cookie session
 * using the same configuration captured in the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Briraria.Delo.Identity.Module.Extensions;
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Logic.Registration;
using Briraria.Platform.Hosting.Module;
using Briraria.Platform.Identity;
using Briraria.Platform.Settings.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Briraria.Platform.Identity.Module.Extensions;

namespace Briraria.Delo.Identity.Module
{
    public class Startup : IModule, IAuthenticationConfigurator
    {
        private readonly IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddIdentityServices(_configuration, true);

            // These five settings types go through the default-logic mapping, while
            // SystemIdentityCfg and JwtSigningKeysCfg are kept out of it and registered below with
            // their own mapping part instance.
            services.AddAppSettingsTypeMappingServicePartWithDefaultLogic(new HashSet<Type>
            {
                typeof(RemoteAuthSettings),
                typeof(SessionCfg),
                typeof(AuthenticationCfg),
                typeof(AppSessionCfg),
                typeof(JwtSigningCfg)
            });
            services.AddSingleton(new AppSettingsTypeMappingServicePartDelo(
                new HashSet<Type>
                {
                    typeof(SystemIdentityCfg),
                    typeof(JwtSigningKeysCfg)
                }));

            services.AddScoped<SessionCrossHostValidator>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
        }

        public void ConfigureAuthenticationServices(AuthenticationBuilder builder)
        {
            // Cookie events are handled by BrirariaCookieAuthenticationEvents, which is passed as
            // a type rather than an instance.
            builder.AddBrirariaWorkCookieSession(_configuration, eventsType: typeof(BrirariaCookieAuthenticationEvents));
        }
    }
}
