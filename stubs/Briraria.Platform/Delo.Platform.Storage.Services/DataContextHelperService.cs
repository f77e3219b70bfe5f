// Заглушка платформы производителя: вызов процедур и скалярных запросов базы Дело (здесь PostgreSQL).
using System.Data;
using System.Data.Common;
using Briraria.Delo.Platform.Storage.Model;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Delo.Platform.Storage.Services
{
    public class ProcedureDbParameter(string name, DbType dbType, object value = null, int? size = null)
    {
        public string Name { get; } = name;
        public DbType DbType { get; } = dbType;
        public object Value { get; } = value;
        public int? Size { get; } = size;
    }

    public interface ISystemIdentityCfgDelo
    {
        Task<long> MaxFailedAccessAttemptsAsync(CancellationToken cancellationToken = default);
    }

    public interface ISystemNameService
    {
    }

    public class SystemNameServiceStub : ISystemNameService
    {
    }

    public class DataContextHelperService(IDataContext dataContext)
    {
        private async Task<DbCommand> CreateCommandAsync(string text, IEnumerable<ProcedureDbParameter> parameters, CancellationToken cancellationToken)
        {
            var database = ((DbContext)dataContext).Database;
            // соединение остаётся открытым до конца жизни контекста: PimpImpersonateAsync действует на следующие вызовы
            await database.OpenConnectionAsync(cancellationToken);
            var command = database.GetDbConnection().CreateCommand();
            command.CommandText = text;
            foreach (var p in parameters)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = p.Name;
                parameter.DbType = p.DbType;
                parameter.Value = p.Value ?? DBNull.Value;
                if (p.Size.HasValue)
                    parameter.Size = p.Size.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public async Task ExecuteProcedureAsync(string procedureName, CancellationToken cancellationToken = default, params ProcedureDbParameter[] dbParameters)
        {
            var args = string.Join(", ", dbParameters.Select(p => $"{p.Name} => @{p.Name}"));
            await using var command = await CreateCommandAsync($"select {procedureName}({args})", dbParameters, cancellationToken);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>Выполняет текст для текущей СУБД (PostgreSQL); аргументы передаются параметрами.</summary>
        public async Task<object> ExecuteScalarAsync(FormattableString sqlText, FormattableString pgSqlText, FormattableString oraText,
            CancellationToken cancellationToken = default)
        {
            var parameters = pgSqlText.GetArguments().Select((a, i) => new ProcedureDbParameter($"p{i}", a is long ? DbType.Int64 : DbType.String, a)).ToArray();
            var text = string.Format(pgSqlText.Format, parameters.Select(p => (object)("@" + p.Name)).ToArray());
            await using var command = await CreateCommandAsync(text, parameters, cancellationToken);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return result is DBNull ? null : result;
        }

        /// <summary>Дальнейшие вызовы выполняются от имени пользователя uisn.</summary>
        public async Task PimpImpersonateAsync(long uisn, CancellationToken cancellationToken = default)
        {
            await using var command = await CreateCommandAsync("select set_config('delo.impersonated_uisn', @uisn, false)",
                [new ProcedureDbParameter("uisn", DbType.String, uisn.ToString())], cancellationToken);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
