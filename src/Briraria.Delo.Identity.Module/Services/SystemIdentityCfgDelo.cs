/*
 * Reads the identity configuration stored under the "Default" key through the app settings service
 * and turns it into a failed-access-attempt limit.
 */
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Settings.Identity;

namespace Briraria.Delo.Identity.Module
{
    public class SystemIdentityCfgDelo : ISystemIdentityCfgDelo
    {
        private readonly IAppSettingsService _appSettingsService;

        public SystemIdentityCfgDelo(IAppSettingsService appSettingsService)
        {
            _appSettingsService = appSettingsService;
        }

        public async Task<long> MaxFailedAccessAttemptsAsync(CancellationToken cancellationToken = default)
        {
            var cfg = await _appSettingsService.GetAsync<SystemIdentityCfg>("Default", cancellationToken);
            // Missing settings or values outside 1..15 fall back to 15: a stored 0 or 20 gives 15,
            // and a stored 5 gives 5.
            return cfg is null || cfg.MaxFailedAccessAttempts < 1L || cfg.MaxFailedAccessAttempts > 15L
                ? 15L
                : cfg.MaxFailedAccessAttempts;
        }
    }
}
