// Заглушка платформы производителя: настройки приложения (appsettings: AppSettings:{Тип}:{Ключ}).
using Microsoft.Extensions.Configuration;

namespace Briraria.Platform.Settings.Identity
{
    public class SessionCfg
    {
        public long? TimeoutInMinutes { get; set; }
    }

    public class SystemIdentityCfg
    {
        public long MaxFailedAccessAttempts { get; set; }
    }

    public class RemoteAuthSettings
    {
        public string ClientClaimId { get; set; }
    }

    public class AuthenticationCfg
    {
    }

    public class AppSessionCfg
    {
    }

    public class JwtSigningCfg
    {
    }

    public class JwtSigningKeysCfg
    {
    }
}

namespace Briraria.Platform.AppSettings
{
    public interface IAppSettingsService
    {
        Task<T> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;
    }

    /// <summary>Часть сопоставления: какие типы настроек обслуживаются.</summary>
    public class AppSettingsTypeMappingServicePart(HashSet<Type> types)
    {
        public HashSet<Type> Types { get; } = types;
    }

    public class AppSettingsService(IConfiguration configuration, IEnumerable<AppSettingsTypeMappingServicePart> parts,
        IEnumerable<Briraria.Delo.Platform.Storage.Services.Logic.Registration.AppSettingsTypeMappingServicePartDelo> partsDelo) : IAppSettingsService
    {
        public Task<T> GetAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
        {
            if (!parts.Concat(partsDelo).Any(p => p.Types.Contains(typeof(T))))
                throw new InvalidOperationException($"Тип настроек {typeof(T).Name} не зарегистрирован");
            return Task.FromResult(configuration.GetSection($"AppSettings:{typeof(T).Name}:{key}").Get<T>());
        }
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Logic.Registration
{
    public class AppSettingsTypeMappingServicePartDelo(HashSet<Type> types) : Briraria.Platform.AppSettings.AppSettingsTypeMappingServicePart(types);
}
