// Заглушка платформы производителя: расширения контекста базы Дело.
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services.Caching.Model;
using Briraria.Platform.AppCache;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Platform.Storage.Extensions
{
    public static class DataContextExtensions
    {
        public static void SetAddedState(this IDataContext context, object entity) => ((DbContext)context).Entry(entity).State = EntityState.Added;

        public static void SetDeletedState(this IDataContext context, object entity) => ((DbContext)context).Entry(entity).State = EntityState.Deleted;

        public static void EnsureTracked(this IDataContext context, object entity)
        {
            var entry = ((DbContext)context).Entry(entity);
            if (entry.State == EntityState.Detached)
                entry.State = EntityState.Unchanged;
        }

        public static MutationContext CreateMutationContext(this IDataContext context, object user, bool isSystem = false, string comment = null,
            ExtProtOperationType operationType = default, CancellationToken cancellationToken = default)
            => MiddlewareHelper.CreateMutationContext(context, user, isSystem, comment, operationType, cancellationToken);

        /// <summary>Сохраняет изменения и сбрасывает кэши сохранённых сущностей.</summary>
        public static async Task<int> SaveChangesAsync(this IDataContext context, IServiceProvider serviceProvider, MutationContext mutationContext)
        {
            var changed = context.ChangeTracker.Entries()
                .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
                .Select(e => e.Entity).ToList();
            var result = await context.SaveChangesAsync(mutationContext.CancellationToken);
            foreach (var invalidator in serviceProvider.GetServices<ICachingServiceInvalidator<IDataContext>>())
                invalidator.Invalidate(changed);
            return result;
        }

        public static int DbClosed(this SysParms sysParms) => int.TryParse(sysParms["DB_CLOSED"], out var value) ? value : 0;

        public static string Language(this SysParms sysParms) => sysParms["LANGUAGE"];

        public static string Theme(this SysParms sysParms) => sysParms["THEME"];

        public static IServiceCollection AddAppSettingsTypeMappingServicePartWithDefaultLogic(this IServiceCollection services, HashSet<Type> types)
            => services.AddSingleton(new AppSettingsTypeMappingServicePart(types));
    }
}
