// Заглушка платформы производителя: пользователи и системные параметры Дело (читаются из БД при каждом вызове).
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Platform.Storage.Services.Caching.Model
{
    public class User
    {
        public IUserCl UserCl { get; set; }
    }

    public class SysParms(IReadOnlyDictionary<string, string> values)
    {
        public string this[string name] => values.TryGetValue(name, out var value) ? value : null;
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Caching
{
    public class UserCachingService(IDataContext dataContext)
    {
        public async Task<User> GetUserAsync(long uisn, CancellationToken cancellationToken = default)
        {
            var userCl = await dataContext.UsersCl.AsNoTracking().SingleOrDefaultAsync(u => u.IsnLclassif == uisn, cancellationToken);
            return userCl == null ? null : new User { UserCl = userCl };
        }
    }

    public class SysParmsCachingService(IDataContext dataContext)
    {
        public async Task<SysParms> GetOrAddAsync(CancellationToken cancellationToken = default)
            => new(await ((DataContext)dataContext).SysParms.AsNoTracking().ToDictionaryAsync(p => p.ParmName, p => p.ParmValue, cancellationToken));
    }
}
