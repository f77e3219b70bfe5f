// Заглушка платформы производителя: протокол (аудит) Дело, строки пишутся в ext_prot при Flush.
using Briraria.Delo.Platform.Storage.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Platform.Storage.Model.Localization
{
    public static class ExtProtMessages
    {
        public const string EXTPROT_3 = "Пользователь {0} ({1}). ";
        public const string USER_PWD_CHANGE = "Изменены параметры входа пользователя";
    }
}

namespace Briraria.Delo.Platform.Storage.Services.Prot
{
    public class ExtProtHelperService(IDataContext dataContext, IHttpContextAccessor contextAccessor)
    {
        private readonly List<(string Oper, bool Success, string UserName, int? ObjType, long? ObjIsn, string ObjName, string Info)> _rows = [];

        private string CurrentUserName => contextAccessor.HttpContext?.User.Identity?.Name;

        public void Login(string isn) => _rows.Add(("LOGIN", true, CurrentUserName, null, long.TryParse(isn, out var v) ? v : null, null, null));

        public void Logout() => _rows.Add(("LOGOUT", true, CurrentUserName, null, null, null, null));

        public void Update(int objType, long objIsn, string oldValue, string newValue, string objName, string field, string info)
            => _rows.Add(("UPDATE", true, CurrentUserName, objType, objIsn, objName, info));

        public void FailLogin(string error, string userName) => _rows.Add(("LOGIN", false, userName, null, null, null, error));

        public void FailLogout(string error, string userName) => _rows.Add(("LOGOUT", false, userName, null, null, null, error));

        public void FailUpdate(int objType, long objIsn, string oldValue, string newValue, string objName, string field, string info)
            => _rows.Add(("UPDATE", false, CurrentUserName, objType, objIsn, objName, info));

        public void Flush()
        {
            var database = ((DbContext)dataContext).Database;
            foreach (var r in _rows)
                database.ExecuteSql($"insert into ext_prot (oper, success, user_name, obj_type, obj_isn, obj_name, info) values ({r.Oper}, {r.Success}, {r.UserName}, {r.ObjType}, {r.ObjIsn}, {r.ObjName}, {r.Info})");
            _rows.Clear();
        }
    }
}
