// Заглушка платформы производителя: модель базы Дело (только то, что использует модуль).
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Delo.Platform.Storage.Model
{
    public interface IUserCl
    {
        long? IsnLclassif { get; set; }
        string ClassifName { get; set; }
        string SurnamePatron { get; set; }
        int Deleted { get; set; }
        int Usertype { get; set; }
        string AvSystems { get; set; }
        string DeloRights { get; set; }
        string TechRights { get; set; }
        string OracleId { get; set; }
        int LoginAttempts { get; set; }
        ICollection<IUserAuthExternalId> UserAuthExternalIds { get; set; }
    }

    public interface IUserAuthExternalId
    {
        long? IsnLclassif { get; set; }
        string ExternalId { get; set; }
        string ExternalType { get; set; }
    }

    public interface IWapiSession
    {
        long? IslSid { get; set; }
        string Sid { get; set; }
        long Uisn { get; set; }
        string App { get; set; }
        string AppServer { get; set; }
        int? DbSpid { get; set; }
        DateTime? ExpirationTime { get; set; }
        DateTime? LastRequestTime { get; set; }
        DateTime? LoginTime { get; set; }
    }

    public interface IConnectionLog
    {
        string Workstation { get; set; }
        string Application { get; set; }
        string DeloUser { get; set; }
        DateTime DateTime { get; set; }
        string OsUser { get; set; }
        string Version { get; set; }
    }

    public interface IDataContextCaching
    {
        IQueryable<IWapiSession> WapiSessions { get; }
    }

    public interface IDataContext : IDataContextCaching
    {
        IQueryable<IUserCl> UsersCl { get; }
        IQueryable<IConnectionLog> ConnectionLogs { get; }
        IQueryable<IUserAuthExternalId> UserAuthExternalIds { get; }
        IWapiSession CreateWapiSession();
        IConnectionLog CreateConnectionLog();
        IUserAuthExternalId CreateUserAuthExternalId();
        EntityEntry Add(object entity);
        EntityEntry Remove(object entity);
        ChangeTracker ChangeTracker { get; }
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
