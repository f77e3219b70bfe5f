// Заглушка платформы производителя: EF Core-контекст базы Дело на PostgreSQL (схема в delo-stand-in.sql).
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Platform.Storage.Model
{
    public class UserCl : IUserCl
    {
        public long? IsnLclassif { get; set; }
        public string ClassifName { get; set; }
        public string SurnamePatron { get; set; }
        public int Deleted { get; set; }
        public int Usertype { get; set; }
        public string AvSystems { get; set; }
        public string DeloRights { get; set; }
        public string TechRights { get; set; }
        public string OracleId { get; set; }
        public int LoginAttempts { get; set; }
        public string OsLogin { get; set; }
        [NotMapped] public ICollection<IUserAuthExternalId> UserAuthExternalIds { get; set; } = [];
    }

    public class UserAuthExternalId : IUserAuthExternalId
    {
        public long Id { get; set; }
        public long? IsnLclassif { get; set; }
        public string ExternalId { get; set; }
        public string ExternalType { get; set; }
    }

    public class WapiSession : IWapiSession
    {
        public long? IslSid { get; set; }
        public string Sid { get; set; }
        public long Uisn { get; set; }
        public string App { get; set; }
        public string AppServer { get; set; }
        public int? DbSpid { get; set; }
        public DateTime? ExpirationTime { get; set; }
        public DateTime? LastRequestTime { get; set; }
        public DateTime? LoginTime { get; set; }
    }

    public class ConnectionLog : IConnectionLog
    {
        public long Id { get; set; }
        public string Workstation { get; set; }
        public string Application { get; set; }
        public string DeloUser { get; set; }
        public DateTime DateTime { get; set; }
        public string OsUser { get; set; }
        public string Version { get; set; }
    }

    public class SysParm
    {
        public string ParmName { get; set; }
        public string ParmValue { get; set; }
    }

    public class DataContext(DbContextOptions<DataContext> options) : DbContext(options), IDataContext
    {
        public IQueryable<IUserCl> UsersCl => Set<UserCl>();
        public IQueryable<IWapiSession> WapiSessions => Set<WapiSession>();
        public IQueryable<IConnectionLog> ConnectionLogs => Set<ConnectionLog>();
        public IQueryable<IUserAuthExternalId> UserAuthExternalIds => Set<UserAuthExternalId>();
        public IQueryable<SysParm> SysParms => Set<SysParm>();

        public IWapiSession CreateWapiSession() => new WapiSession();
        public IConnectionLog CreateConnectionLog() => new ConnectionLog();
        public IUserAuthExternalId CreateUserAuthExternalId() => new UserAuthExternalId();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<UserCl>().HasKey(p => p.IsnLclassif);
            modelBuilder.Entity<WapiSession>().HasKey(p => p.IslSid);
            modelBuilder.Entity<UserAuthExternalId>();
            modelBuilder.Entity<ConnectionLog>();
            modelBuilder.Entity<SysParm>().HasKey(p => p.ParmName);
            // таблицы и колонки в snake_case, как в delo-stand-in.sql
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                entity.SetTableName(Snake(entity.ClrType.Name));
                foreach (var property in entity.GetProperties())
                    property.SetColumnName(Snake(property.Name));
            }
        }

        private static string Snake(string name) => Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant();
    }
}
