/*
 * Extension methods on DataContextHelperService for login bookkeeping: they bump and reset a
 * failed-login counter, change a password and look up a user's ISN by OS account name. Each one
 * makes a single call through the helper, either to a stored procedure or to a scalar query.
 * UpdatePasswordAsync is the one exception: it awaits PimpImpersonateAsync with the user ISN
 * before it calls the password procedure.
 */
using Briraria.Delo.Platform.Storage.Services;
using System.Data;
using System.Runtime.CompilerServices;

namespace Briraria.Delo.Identity.Module;

public static class DataContextHelperServiceExtensions
{
    /// <summary>Увеличить счетчик неудачных попыток ввода пароля.</summary>
    /// <param name="dbHelper">Объект, текущий контекст.</param>
    /// <param name="oracleId">Имя пользователя(login).</param>
    public static async Task IncreaseLoginAttemptsAsync(
        this DataContextHelperService dbHelper,
        string oracleId,
        CancellationToken cancellationToken = default
    )
    {
        // The login is sent to inc_login_attempts as a string parameter named logid, declared with
        // size 255. No user ISN is needed here; the procedure identifies the account by login
        // alone.
        await dbHelper.ExecuteProcedureAsync(
            "inc_login_attempts",
            cancellationToken: cancellationToken,
            dbParameters: new ProcedureDbParameter(
                "logid",
                DbType.String,
                value: oracleId,
                size: 255
            )
        );
    }

    /// <summary>Обновить пароль.</summary>
    /// <param name="password">Новый пароль.</param>
    /// <param name="uisn">ISN учетной записи пользователя(учетка в dict классификаторов).</param>
    public static async Task UpdatePasswordAsync(
        this DataContextHelperService dbHelper,
        string password,
        long uisn,
        CancellationToken cancellationToken = default
    )
    {
        // upd_pasw receives only the new password, so the uisn reaches the database only through
        // this preceding call. Dropping it, or running it after the procedure, would leave the
        // password change without its target user.
        await dbHelper.PimpImpersonateAsync(uisn, cancellationToken);
        // The new password goes in as a string parameter named new_pass, declared with size 30.
        await dbHelper.ExecuteProcedureAsync(
            "upd_pasw",
            cancellationToken: cancellationToken,
            dbParameters: new ProcedureDbParameter(
                "new_pass",
                DbType.String,
                value: password,
                size: 30
            )
        );
    }

    /// <summary>Сбросить счетчик неудачных попыток ввода пароля.</summary>
    /// <param name="isnLclassif">ISN учетной записи пользователя(учетка в dict классификаторов).</param>
    public static async Task ResetLoginAttemptsAsync(
        this DataContextHelperService dbHelper,
        long? isnLclassif,
        CancellationToken cancellationToken = default
    )
    {
        // The nullable ISN is passed unchanged as an Int64 parameter named uisn. No null check is
        // made here.
        await dbHelper.ExecuteProcedureAsync(
            "zero_login_attempts",
            cancellationToken: cancellationToken,
            dbParameters: new ProcedureDbParameter(
                "uisn",
                DbType.Int64,
                value: isnLclassif
            )
        );
    }

    /// <summary>Получить ISN учетной записи пользователя(учетка в dict классификаторов).</summary>
    /// <returns>Возвращает ISN учетной записи пользователя(учетка в dict классификаторов).</returns>
    public static async Task<long> GetUserIsnByNameOS(
        this DataContextHelperService dbHelper,
        string userName,
        CancellationToken cancellationToken = default
    )
    {
        // The same function call is given in three dialects: with the dbo schema prefix, without
        // it, and with FROM dual. The user name is kept as the {0} argument of a FormattableString
        // rather than being joined into the text here.
        var scalarObj = await dbHelper.ExecuteScalarAsync(
            sqlText: FormattableStringFactory.Create(
                "select dbo.get_user_isn_by_name({0}, 'OS') isn_lclassif",
                userName
            ),
            pgSqlText: FormattableStringFactory.Create(
                "select get_user_isn_by_name({0}, 'OS') isn_lclassif",
                userName
            ),
            oraText: FormattableStringFactory.Create(
                "select get_user_isn_by_name({0}, 'OS') isn_lclassif from dual",
                userName
            ),
            cancellationToken: cancellationToken
        );
        // Convert.ToInt64 turns a null result into 0 and throws on DBNull. A numeric result such
        // as decimal 42 becomes 42L.
        return Convert.ToInt64(scalarObj);
    }
}
