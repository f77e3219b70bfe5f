/*
 * Loads a user record, checks a password against the hash the database server keeps for that
 * user's login, enforces password rules from cached system parameters, and sets a new password.
 * One of the two load methods must succeed first, because every other member reads CurrentUser;
 * the OS-name path resolves an identifier and then reuses the load by user name. Policy checking
 * reports every rule broken, under one heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Identity.Module.Localization;
using Briraria.Delo.Identity.Module.Utils;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Platform.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Briraria.Delo.Identity.Module
{
    public class UserManagerDelo : IUserManager<IUserCl, long>
    {
        private readonly IDataContext _dataContext;
        private readonly DataContextHelperService _dbHelper;
        private readonly SysParmsCachingService _sysParmsCachingService;
        private readonly ISystemIdentityCfgDelo _systemIdentityCfg;
        private readonly ILogger<UserManagerDelo> _logger;

        public UserManagerDelo(
            IDataContext dataContext,
            DataContextHelperService dbHelper,
            SysParmsCachingService sysParmsCachingService,
            ISystemIdentityCfgDelo systemIdentityCfg,
            ILogger<UserManagerDelo> logger)
        {
            _dataContext = dataContext;
            _dbHelper = dbHelper;
            _sysParmsCachingService = sysParmsCachingService;
            _systemIdentityCfg = systemIdentityCfg;
            _logger = logger;
        }

        /// <summary>
        /// Set only by the two load methods; a failed load by user name leaves it null, so the
        /// members below that dereference it need a successful load first.
        /// </summary>
        public IUserCl CurrentUser { get; private set; }

        /// <summary>Пароль устанавливается автоматически, а не пользователем.</summary>
        public bool AutoSetPassword { get; set; }

        public long GetUserId()
        {
            // The null-forgiving operator only silences the compiler; a row without IsnLclassif
            // makes Value throw InvalidOperationException.
            return CurrentUser.IsnLclassif!.Value;
        }

        public string GetUserName()
        {
            return CurrentUser.ClassifName;
        }

        public async Task<bool> LoadUserByUserNameAsync(string userName, CancellationToken cancellationToken = default)
        {
            // A null or empty name skips the query and clears CurrentUser; SingleOrDefaultAsync
            // throws if more than one row has the name, and AsNoTracking returns a copy the
            // context does not track, so changes to it, such as the list attached below, are not
            // saved.
            CurrentUser = string.IsNullOrEmpty(userName)
                ? null
                : await _dataContext.UsersCl.AsNoTracking().SingleOrDefaultAsync(u => u.ClassifName == userName, cancellationToken);
            if (CurrentUser == null)
            {
                _logger.LogDebug("Пользователь '{userName}' не найден", userName);
                return false;
            }

            CurrentUser.UserAuthExternalIds = await _dataContext.UserAuthExternalIds.AsNoTracking()
                .Where(u => u.IsnLclassif == CurrentUser.IsnLclassif)
                .ToListAsync(cancellationToken);
            return true;
        }

        public async Task<bool> LoadUserByOsUserNameAsync(string osUserName, CancellationToken cancellationToken = default)
        {
            var isn = await _dbHelper.GetUserIsnByNameOS(osUserName, cancellationToken);
            // Returning here leaves any previously loaded CurrentUser in place, unlike a failed
            // load by name.
            if (isn == 0) return false; // 0 — пользователь ОС не сопоставлен
            var userName = await _dataContext.UsersCl.Where(u => u.IsnLclassif == isn).Select(u => u.ClassifName).SingleOrDefaultAsync(cancellationToken);
            _logger.LogDebug("Пользователь ОС '{osUserName}' сопоставлен пользователю '{userName}'", osUserName, userName);
            // If the identifier has no UsersCl row, userName is null and the call below clears
            // CurrentUser and returns false.
            return await LoadUserByUserNameAsync(userName, cancellationToken);
        }

        /// <summary>
        /// Returns 0 for a valid password, 1 for a wrong or blank one, 2 when already locked out;
        /// the lock check runs first, so with a limit of 5 and LoginAttempts 5 the result is 2 even
        /// for the right password, and the counter is not raised.
        /// </summary>
        public async Task<int> CheckPasswordAsync(string password, CancellationToken cancellationToken = default)
        {
            var maxFailedAccessAttempts = await _systemIdentityCfg.MaxFailedAccessAttemptsAsync(cancellationToken);
            if (CurrentUser.LoginAttempts >= maxFailedAccessAttempts)
            {
                _logger.LogWarning("Пользователь '{userName}' заблокирован: неудачных попыток входа {attempts}", CurrentUser.ClassifName, CurrentUser.LoginAttempts);
                return 2;
            }

            // Хэш пароля хранит СУБД для логина пользователя (ORACLE_ID)
            var hash = (string)await _dbHelper.ExecuteScalarAsync(
                sqlText: $"select convert(varchar(max), password_hash, 2) from sys.sql_logins where name = {CurrentUser.OracleId}",
                pgSqlText: $"select password_hash from dbms_login where login_name = {CurrentUser.OracleId}",
                oraText: $"select spare4 from sys.user$ where name = {CurrentUser.OracleId}",
                cancellationToken: cancellationToken);

            // A null or blank hash or password fails; hashes starting with "S:" or "T:" go to the
            // Oracle comparer and every other hash, including the PostgreSQL result, to the SQL
            // Server comparer.
            var isValid = !string.IsNullOrWhiteSpace(hash) && !string.IsNullOrWhiteSpace(password)
                && (hash.StartsWith("S:") || hash.StartsWith("T:")
                    ? DbmsPasswordHashComparer.CompareOracle(hash, password)
                    : DbmsPasswordHashComparer.CompareSqlServer(hash, password));
            if (!isValid)
            {
                _logger.LogInformation("Неверный пароль пользователя '{userName}'", CurrentUser.ClassifName);
                // The failure counter is raised by OracleId, while the reset after a successful
                // check is keyed by IsnLclassif.
                await _dbHelper.IncreaseLoginAttemptsAsync(CurrentUser.OracleId, cancellationToken);
                return 1;
            }

            await _dbHelper.ResetLoginAttemptsAsync(CurrentUser.IsnLclassif, cancellationToken);
            return 0;
        }

        public async Task<CheckPasswordPolicyResult> CheckPasswordPolicyAsync(string password, string oldPassword, CancellationToken cancellationToken = default)
        {
            var sysParms = await _sysParmsCachingService.GetOrAddAsync(cancellationToken);
            // An empty password fails the letter, case and digit rules and, since All over no
            // characters is true, the special-character rule too.
            password ??= "";
            var errors = new List<string>();

            // A PASS_MINLEN that does not parse as an integer turns the length rule off; with "8",
            // the password "abc" (length 3) adds the message formatted with 8.
            if (int.TryParse(sysParms["PASS_MINLEN"], out var minLength) && password.Length < minLength)
                errors.Add(string.Format(BusinessErrors.PASS_MINLEN, minLength));
            if (sysParms["PASS_ALF"] == "1" && !password.Any(char.IsLetter))
                errors.Add(BusinessErrors.PASS_ALF);
            if (sysParms["PASS_CASE"] == "1" && !(password.Any(char.IsUpper) && password.Any(char.IsLower)))
                errors.Add(BusinessErrors.PASS_CASE);
            if (sysParms["PASS_NUM"] == "1" && !password.Any(char.IsDigit))
                errors.Add(BusinessErrors.PASS_NUM);
            if (sysParms["PASS_SPEC"] == "1" && password.All(char.IsLetterOrDigit))
                errors.Add(BusinessErrors.PASS_SPEC);
            // Ordinal, case-sensitive comparison, unlike the forbidden list below.
            if (sysParms["PASS_OLD"] == "1" && password == oldPassword)
                errors.Add(BusinessErrors.PASS_OLD);
            // PASS_LIST - список запрещённых паролей через запятую
            var forbidden = sysParms["PASS_LIST"]?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];
            // Entries are trimmed and blanks dropped, then matched ignoring case: " qwerty ,
            // ,12345" yields qwerty and 12345, so "QWERTY" is rejected; a null PASS_LIST gives an
            // empty list.
            if (forbidden.Contains(password, StringComparer.OrdinalIgnoreCase))
                errors.Add(BusinessErrors.PASS_LIST);

            // The message is the heading followed by one line per violation.
            return errors.Count == 0
                ? new CheckPasswordPolicyResult { IsSuccess = true }
                : new CheckPasswordPolicyResult { Message = BusinessErrors.PASSWORD_POLICY_HEAD + Environment.NewLine + string.Join(Environment.NewLine, errors) };
        }

        public async Task SetPasswordAsync(string password, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation(AutoSetPassword
                ? "Автоматическая установка пароля пользователя '{userName}'"
                : "Установка пароля пользователя '{userName}'", CurrentUser.ClassifName);
            // No policy check happens here; AutoSetPassword only chooses the log text above.
            await _dbHelper.UpdatePasswordAsync(password, CurrentUser.IsnLclassif!.Value, cancellationToken);
        }
    }
}
