// Заглушка платформы производителя: кэширующие сервисы на LazyCache со сбросом по сохранённым сущностям.
using System.Collections.Concurrent;
using LazyCache;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.AppCache
{
    public interface ICachingServiceInvalidator<T>
    {
        void Invalidate(IEnumerable<object> entities);
    }

    public class BaseCachingServiceDependencies(IAppCache cache, IServiceScopeFactory scopeFactory)
    {
        public IAppCache Cache { get; } = cache;
        public IServiceScopeFactory ScopeFactory { get; } = scopeFactory;
    }

    /// <summary>
    /// Кэш объектов по основному ключу и по дополнительному (alt) ключу.
    /// entityInterfaces: имя интерфейса сущности -> (имя свойства-ключа, ключ дополнительный).
    /// </summary>
    public abstract class BaseMultiObjectAdditionalCachingService<TContext, TCachingContext, TObject, TKey, TAltKey>
        : ICachingServiceInvalidator<TContext>
    {
        private readonly BaseCachingServiceDependencies _deps;
        private readonly Dictionary<string, (string, bool)> _entityInterfaces;
        private readonly ConcurrentDictionary<TAltKey, TKey> _altKeys = new();

        protected BaseMultiObjectAdditionalCachingService(BaseCachingServiceDependencies deps, Dictionary<string, (string, bool)> entityInterfaces)
        {
            _deps = deps;
            _entityInterfaces = entityInterfaces;
        }

        protected abstract string ServiceName { get; }
        protected virtual TimeSpan? DefaultAbsoluteExpirationRelativeToNow => null;
        protected abstract Task<TObject> GetFunc(TCachingContext dbContext, TKey key, CancellationToken cancellationToken);
        protected abstract Task<TKey> GetAltFunc(TCachingContext dbContext, TAltKey altKey, CancellationToken cancellationToken);

        protected void AddAltCacheKey(TAltKey altKey, TKey key) => _altKeys[altKey] = key;

        private string CacheKey(TKey key) => $"{ServiceName}:{key}";

        public async Task<TObject> GetOrAddAsync(TKey key, CancellationToken cancellationToken = default)
        {
            var value = await _deps.Cache.GetOrAddAsync(CacheKey(key), () => QueryAsync(c => GetFunc(c, key, cancellationToken)),
                DateTimeOffset.UtcNow + (DefaultAbsoluteExpirationRelativeToNow ?? TimeSpan.FromMinutes(5)));
            if (value == null)
                _deps.Cache.Remove(CacheKey(key));
            return value;
        }

        public async Task<TObject> GetOrAddAsync(TAltKey altKey, CancellationToken cancellationToken = default)
        {
            if (!_altKeys.TryGetValue(altKey, out var key))
            {
                key = await QueryAsync(c => GetAltFunc(c, altKey, cancellationToken));
                if (key == null)
                    return default;
            }
            return await GetOrAddAsync(key, cancellationToken);
        }

        private async Task<T> QueryAsync<T>(Func<TCachingContext, Task<T>> func)
        {
            using var scope = _deps.ScopeFactory.CreateScope();
            return await func(scope.ServiceProvider.GetRequiredService<TCachingContext>());
        }

        public void Invalidate(IEnumerable<object> entities)
        {
            foreach (var entity in entities)
            {
                foreach (var type in entity.GetType().GetInterfaces())
                {
                    if (!_entityInterfaces.TryGetValue(type.Name, out var keyInfo))
                        continue;
                    var value = type.GetProperty(keyInfo.Item1)?.GetValue(entity);
                    if (keyInfo.Item2)
                    {
                        if (value is TAltKey altKey && _altKeys.TryRemove(altKey, out var key))
                            _deps.Cache.Remove(CacheKey(key));
                    }
                    else if (value is TKey key)
                        _deps.Cache.Remove(CacheKey(key));
                }
            }
        }
    }
}
