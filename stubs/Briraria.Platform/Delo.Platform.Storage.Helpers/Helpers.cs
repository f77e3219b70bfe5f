// Заглушка платформы производителя: права и подсистемы пользователя Дело (строки флагов), идентификатор сессии.
using System.Security.Cryptography;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Licensing.Models;
using Microsoft.AspNetCore.Http;

namespace Briraria.Delo.Platform.Storage.Helpers.Rights
{
    /// <summary>Позиция флага в DELO_RIGHTS.</summary>
    public enum AbsoluteRightDelo
    {
        Admin = 1
    }

    /// <summary>Позиция флага в TECH_RIGHTS.</summary>
    public enum TechRightDelo
    {
        Users = 0,
        SystemParms = 1
    }
}

namespace Briraria.Delo.Platform.Storage.License
{
    /// <summary>Подсистемы: позиция флага в AV_SYSTEMS.</summary>
    public static class SubSystemDelo
    {
        public static readonly SubSystemBase DeloWeb = new("DeloWeb", 0);
        public static readonly SubSystemBase StreamScan = new("StreamScan", 30);
        public static readonly SubSystemBase Competitive = new("Competitive", 31);
    }
}

namespace Briraria.Delo.Platform.Storage.Helpers
{
    public static class UserClRightsExtensions
    {
        private static bool HasFlag(string flags, int index) => flags != null && flags.Length > index && flags[index] == '1';

        public static bool HasDeloRight(this IUserCl user, AbsoluteRightDelo right) => HasFlag(user.DeloRights, (int)right);

        public static bool HasTechRight(this IUserCl user, TechRightDelo right) => HasFlag(user.TechRights, (int)right);

        public static bool HasOption(this IUserCl user, SubSystemBase option) => HasFlag(user.AvSystems, option.Index);
    }

    public static class SessionIdGenerationHelper
    {
        public static string NewSessionId(HttpContext context) => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    }
}
