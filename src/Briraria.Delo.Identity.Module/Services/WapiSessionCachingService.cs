/*
 * Caches session rows keyed by Sid and uses IslSid as a second key, which the base class resolves
 * to a Sid through GetAltFunc. A load by Sid reads the row without change tracking and, when a row
 * is found, records its IslSid-to-Sid pairing through AddAltCacheKey. Both public lookups return
 * null for a null or empty key without consulting the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.AppCache;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Identity.Module.Services
{
    public class WapiSessionCachingService :
        BaseMultiObjectAdditionalCachingService<IDataContext, IDataContextCaching, IWapiSession, string, long?>
    {
        private static readonly Dictionary<string, (string, bool)> _entityInterfaces = new Dictionary<string, (string, bool)>
        {
            { nameof(IWapiSession), (nameof(IWapiSession.IslSid), true) }
        };
        protected override string ServiceName => nameof(IWapiSession);
        /// <summary>
        /// Cached entries default to expiring 60 seconds after they are stored.
        /// </summary>
        protected override TimeSpan? DefaultAbsoluteExpirationRelativeToNow => TimeSpan.FromSeconds(60);

        public WapiSessionCachingService(BaseCachingServiceDependencies deps) : base(deps, _entityInterfaces)
        {
        }

        protected override async Task<IWapiSession> GetFunc(IDataContextCaching dbContext, string sid,
            CancellationToken cancellationToken)
        {
            // SingleOrDefaultAsync yields null when no row has the sid, and then no alternate key
            // is recorded; it throws if more than one row has the sid.
            var row = await dbContext.WapiSessions
                .AsNoTracking()
                .Where(p => p.Sid == sid)
                .SingleOrDefaultAsync(cancellationToken);
            if (row is not null)
                AddAltCacheKey(row.IslSid, sid);
            return row;
        }

        protected override async Task<string> GetAltFunc(IDataContextCaching dbContext, long? islSid,
            CancellationToken cancellationToken)
        {
            // Only Sid is projected, so a plain string comes back, or null when no row carries the
            // islSid.
            return await dbContext.WapiSessions
                .Where(p => p.IslSid == islSid)
                .Select(p => p.Sid)
                .SingleOrDefaultAsync(cancellationToken);
        }

        public async Task<IWapiSession> GetWapiSessionAsync(string sid, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(sid))
                return default;
            return await GetOrAddAsync(sid, cancellationToken);
        }

        public async Task<IWapiSession> GetWapiSessionAsync(long? islSid,
            CancellationToken cancellationToken = default)
        {
            if (!islSid.HasValue)
                return default;
            return await GetOrAddAsync(islSid, cancellationToken);
        }
    }
}
