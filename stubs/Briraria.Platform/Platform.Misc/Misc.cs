// Заглушка платформы производителя: время БД, журналирование с ограничением частоты, лицензирование (только типы), опции хоста.
using System.Collections.Concurrent;
using Briraria.Delo.Platform.Storage.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Briraria.Platform.DbDateTime
{
    public interface IDbDateTime
    {
        Task<DateTime> UtcNowAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>Часы сервера БД.</summary>
    public class DbDateTimeService(IDataContext dataContext) : IDbDateTime
    {
        public async Task<DateTime> UtcNowAsync(CancellationToken cancellationToken = default)
            => await ((DbContext)dataContext).Database.SqlQueryRaw<DateTime>("select now() as \"Value\"").SingleAsync(cancellationToken);
    }
}

namespace Briraria.Platform.Logging.Options
{
    public class TimeLoggerOptions
    {
        public double HoursTimeout { get; set; }
    }
}

namespace Briraria.Platform.Logging
{
    /// <summary>Пишет предупреждение не чаще раза в HoursTimeout часов на ключ.</summary>
    public class TimeLogger<T>(IOptions<Options.TimeLoggerOptions> options, ILogger<T> logger)
    {
        private readonly ConcurrentDictionary<string, DateTime> _lastWrite = new();

        public void LogWarning(string key, string message, params object[] args)
        {
            var now = DateTime.UtcNow;
            if (_lastWrite.TryGetValue(key, out var last) && now - last < TimeSpan.FromHours(options.Value.HoursTimeout))
                return;
            _lastWrite[key] = now;
#pragma warning disable CA2254
            logger.LogWarning(message, args);
#pragma warning restore CA2254
        }
    }
}

namespace Briraria.Platform.Licensing.Abstractions
{
    public interface ILicenseComplianceChecker
    {
    }

    public class LicenseComplianceCheckerStub : ILicenseComplianceChecker
    {
    }
}

namespace Briraria.Platform.Licensing.Models
{
    public enum OptionValidationStatus
    {
        Ok,
        Error
    }

    public class OptionCheckResult
    {
        public string Code { get; set; }
        public OptionValidationStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }
    }

    public class LicenseComplianceCheckResult
    {
        public List<OptionCheckResult> OptionCheckResults { get; set; } = [];
    }

    public class SubSystemBase(string code, int index)
    {
        public string Code { get; } = code;
        /// <summary>Позиция флага в AV_SYSTEMS.</summary>
        public int Index { get; } = index;
    }
}

namespace Briraria.Platform.Licensing.Localization
{
    public static class LicenseLoc
    {
        public const string LIC10 = "LIC10";
    }
}

namespace Briraria.Platform.Host.Module.Options
{
    public class BrirariaOptions
    {
    }
}
