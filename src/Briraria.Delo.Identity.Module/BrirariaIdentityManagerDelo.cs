/*
 * Provides the Delo-specific identity manager on top of a session-based base manager. It reads the
 * OS user name, validates logins against database closure and user state, and picks the start page
 * after sign-in. It also handles follow-up login conditions, changes passwords and binds or
 * unbinds external OpenID identities. Audit events go to the external protocol service and to a
 * connection-log table. Nearly every method works through UserManager.CurrentUser, so the user
 * must be loaded first (usually by LoadUserByUserNameAsync), and later steps read whatever that
 * call left in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Delo.Identity.Module.Code;
using Briraria.Delo.Identity.Module.Extensions;
using Briraria.Delo.Identity.Module.Localization;
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage;
using Briraria.Delo.Platform.Storage.Helpers;
using Briraria.Delo.Platform.Storage.Helpers.Rights;
using Briraria.Delo.Platform.Storage.License;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Model.Localization;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Caching;
using Briraria.Delo.Platform.Storage.Services.Prot;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Platform.AppSettings;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Identity;
using Briraria.Platform.Identity.Extensions;
using Briraria.Platform.Identity.Localization;
using Briraria.Platform.Identity.Model;
using Briraria.Platform.Licensing.Abstractions;
using Briraria.Platform.Licensing.Models;
using Briraria.Platform.Settings.Identity;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Briraria.Delo.Identity.Module
{
    /// <summary>
    /// Takes login, cookie and session handling from the base session manager and adds Delo rules;
    /// WriteToLogAsync and WriteErrorToLogAsync are the public logging entry points.
    /// </summary>
    public class BrirariaIdentityManagerDelo : BrirariaIdentityManagerSession<IUserCl, long, IWapiSession, long>,
        IBrirariaIdentityManagerLogging
    {
        /// <summary>
        /// Used only as an argument to the SaveChangesAsync overload called by the OpenId bind and
        /// unbind methods.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IDataContext _dataContext;
        private readonly UserCachingService _userCachingService;
        private readonly ILogger _logger;
        /// <summary>
        /// Collects audit events; every branch that records an event calls Flush right after it, so
        /// events are not left buffered between calls.
        /// </summary>
        private readonly ExtProtHelperService _extProtService;
        private readonly BrirariaApplicationInfo _appInfo;
        private readonly IDbDateTime _dbDateTime;
        private readonly SysParmsCachingService _sysParmsCachingService;
        private readonly ISessionCollisionChecker _sessionChecker;
        private readonly IStartPageRouteSelector _routeSelector;
        private readonly ILicenseComplianceChecker _licenseComplianceChecker;
        private readonly ISystemNameService _systemNameService;
        private readonly IOSIdentityChecker _OSIdentityChecker;
        private readonly IAppSettingsService _appSettingsService;

        public BrirariaIdentityManagerDelo(
            IUserManager<IUserCl, long> userManager,
            BrirariaIdentityManagerDependencies deps,
            ISessionManager<IWapiSession, long> sessionManager,
            IServiceProvider serviceProvider,
            IDataContext dataContext,
            UserCachingService userCachingService,
            ILogger<BrirariaIdentityManagerDelo> logger,
            ExtProtHelperService extProtService,
            IOptions<BrirariaApplicationInfo> appInfo,
            IDbDateTime dbDateTime,
            SysParmsCachingService sysParmsCachingService,
            ISessionCollisionChecker sessionChecker,
            IStartPageRouteSelector routeSelector,
            ILicenseComplianceChecker licenseComplianceChecker,
            ISystemNameService systemNameService,
            IOSIdentityChecker OSIdentityChecker,
            IAppSettingsService appSettingsService)
            : base(userManager, deps, sessionManager)
        {
            _serviceProvider = serviceProvider;
            _dataContext = dataContext;
            _userCachingService = userCachingService;
            _logger = logger;
            _extProtService = extProtService;
            // The options value is read once here; its Name keys connection-log rows, and
            // AppVersion is written into them.
            _appInfo = appInfo.Value;
            _dbDateTime = dbDateTime;
            _sysParmsCachingService = sysParmsCachingService;
            _sessionChecker = sessionChecker;
            _routeSelector = routeSelector;
            _licenseComplianceChecker = licenseComplianceChecker;
            _systemNameService = systemNameService;
            _OSIdentityChecker = OSIdentityChecker;
            _appSettingsService = appSettingsService;
        }

        /// <summary>
        /// Takes the name only from an identity authenticated by Negotiate or Kerberos, then lets
        /// the OS identity checker turn it into a principal name.
        /// </summary>
        protected override async Task<string> GetOsUserNameAsync(CancellationToken cancellationToken = default)
        {
            var osUser = Context.User.GetUserName(i => i.AuthenticationType == "Negotiate" || i.AuthenticationType == "Kerberos");

            return await _OSIdentityChecker.GetUserPrincipalNameAsync(osUser, cancellationToken);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure wins. A full closure (2) rejects
        /// everyone before the user is even looked at. Closure 1 rejects only users without the
        /// admin Delo right, and both closures return the same LOGIN3 error. Deleted users or
        /// Usertype -1 are locked out. Otherwise the session-collision checker decides. CurrentUser
        /// is used without a null check, so it must already be loaded.
        /// </summary>
        protected override async Task<BrirariaSignInResult> ValidateLoginAsync(CancellationToken cancellationToken = default)
        {
            var sysParm = await _sysParmsCachingService.GetOrAddAsync(cancellationToken);
            if (sysParm.DbClosed() == 2 /* Полная блокировка работы пользователей (кроме Технолога) */)
            {
                return BrirariaSignInResult.Fail(BusinessErrors.LOGIN3, "LOGIN3");
            }

            if (sysParm.DbClosed() == 1 /* Закрыты документы на обработку в системе,Закрытие идёт по расписанию на ночь */
                && !UserManager.CurrentUser.HasDeloRight(AbsoluteRightDelo.Admin) /* Адм */)
            {
                return BrirariaSignInResult.Fail(BusinessErrors.LOGIN3, "LOGIN3");
            }

            if (UserManager.CurrentUser.Deleted == 1 || UserManager.CurrentUser.Usertype == -1 /* Удалена запись */)
            {
                return BrirariaSignInResult.Fail(CommonErrors.USER_LOCKED_OUT, "USER_LOCKED_OUT");
            }
            return await _sessionChecker.CheckAsync(new SessionCollisionCheckerParams(), cancellationToken);
        }

        /// <summary>
        /// Null or whitespace input comes back unchanged. A relative path gets a leading slash
        /// unless it starts with "http", which also covers "https". Only the part after the first
        /// '#' is URL-encoded, including any later '#'. Example: "docs/list#/a b" becomes
        /// "/docs/list#%2Fa+b".
        /// </summary>
        private static string FixReturnUrl(string returnUrl)
        {
            if (string.IsNullOrWhiteSpace(returnUrl))
            {
                return returnUrl;
            }

            if (!returnUrl.StartsWith('/') && !returnUrl.StartsWith("http"))
            {
                returnUrl = "/" + returnUrl;
            }
            
            if (returnUrl.Contains('#'))
            {
                var parts = returnUrl.Split('#', 2);
                return parts[0] + "#" + WebUtility.UrlEncode(parts[1]);
            }
            
            return returnUrl;
        }

        /// <summary>
        /// Picks the start page by trying rules in priority order and returning the first match.
        /// The order is: external binding, subsystem options, tech-right flags, database closure,
        /// missing IsnLclassif, route selector, AvSystems flags, DeloRights, and finally the ARM
        /// page.
        /// </summary>
        public override async Task<string> GetReturnUrlAsync(ILoginModel model, CancellationToken cancellationToken = default)
        {
            // During an external-binding flow ("BindExternal" = "1"), a non-empty requested URL is
            // honoured before any other rule.
            if (model.Items != null && model.Items.TryGetValue("BindExternal", out var value) && value == "1" &&
                !string.IsNullOrEmpty(model.ReturnUrl()))
            {
                return FixReturnUrl(model.ReturnUrl());
            }

            // Loads the user by the model's name only when none is current; the user is not
            // null-checked afterwards.
            if (UserManager.CurrentUser == null && !string.IsNullOrEmpty(model.UserName()))
            {
                await UserManager.LoadUserByUserNameAsync(model.UserName(), cancellationToken);
            }

            var user = UserManager.CurrentUser;

            // Если нет DELO/Конкурсный, то возвращаем страницу классификаторов
            if (!user.HasOption(SubSystemDelo.DeloWeb) &&
                !user.HasOption(SubSystemDelo.Competitive)
                )
            {
                // StreamScan takes precedence over the admin right. Without either, the user falls
                // through to the general rules below.
                if (user.HasOption(SubSystemDelo.StreamScan))
                {
                    return @"/StreamScan.WebPlugin/index.html#/stream-scan-requests";
                }

                if (user.HasDeloRight(AbsoluteRightDelo.Admin))
                {
                    return @"/classif/#/desk/system";
                }
            }

            // The licensing page wins over the users page when both flags are "1"; any other
            // values fall through.
            var systemParmsRight = model.SystemParmsRight();
            var usersRight = model.UsersRight();
            if (systemParmsRight != null || usersRight != null)
            {
                if (systemParmsRight == "1")
                {
                    return @"/classif/#/parameters/licensing";
                }

                if (usersRight == "1")
                {
                    return @"/classif/#/user_param";
                }
            }

            // Closure level 1 sends every user who gets this far to the classifier.
            var sysParm = await _sysParmsCachingService.GetOrAddAsync(cancellationToken);
            if (sysParm.DbClosed() == 1 /* Закрыты документы на обработку в системе,Закрытие идёт по расписанию на ночь */)
            {
                return "/classif";
            }

            var returnUrl = FixReturnUrl(model.ReturnUrl());


            // Не выбранный нарпавлен деятельности у адм.подразделении Откроется классификатор Рассылки
            if (user.IsnLclassif == 0)
            {
                // In this branch the route selector is not consulted: an empty or root URL maps to
                // "/classif", and anything else is kept as requested.
                if (string.IsNullOrEmpty(returnUrl) || returnUrl == "/")
                {
                    return "/classif";
                }

                return returnUrl;
            }

            // From here the route selector's URL replaces the requested one; a bare "/" is cleared
            // so that the fallbacks below apply.
            returnUrl = FixReturnUrl(await _routeSelector.GetReturnUrlAsync(model, cancellationToken));

            if (returnUrl == "/")
            {
                returnUrl = "";
            }

            if (!string.IsNullOrEmpty(returnUrl))
            {
                return returnUrl;
            }

            //Для пользователя назначены ОСТАЛЬНЫЕ АРМы и / или (для ПГС - проверка наименования возвращателя в Комментарии Адм.подразделения с паттерном ПГС)
            //Открывается сразу Карточка электронного АРМа.
            if (user.AvSystems != null)
            {
                // The length checks guard the index reads; a '1' at position 1 or 27 sends the
                // user to the ARM page.
                if (user.AvSystems.Length >= 2 && user.AvSystems[1] == '1')
                {
                    return "/ArmSite/Site/ArmMain.html";
                }

                if (user.AvSystems.Length >= 28 && user.AvSystems[27] == '1')
                {
                    return "/ArmSite/Site/ArmMain.html";
                }
            }

            // Example: AvSystems "0000" and DeloRights "1" give "/classif". If no flag matches,
            // the ARM page is the default.
            if (user.DeloRights != null && user.DeloRights.Length >= 1)
            {
                if (user.DeloRights[0] == '1')
                {
                    return "/classif";
                }
            }

            return "/ArmSite/Site/ArmMain.html";
        }

        /// <summary>
        /// The base handling runs first, and a failed result is returned untouched. On success, the
        /// code-specific step runs and the base result is returned as is, so these steps only
        /// change Items or sessions.
        /// </summary>
        protected override async Task<BrirariaSignInResult> FixLoginConditionInnerAsync(LoginConditionParamsModelBase loginConditionParams, CancellationToken cancellationToken = default)
        {
            var result = await base.FixLoginConditionInnerAsync(loginConditionParams, cancellationToken);
            if (!result.IsSuccess)
            {
                return result;
            }

            switch (loginConditionParams.Code)
            {
                case "LicenseTechWarning":

                    // The rights are stored as the strings "1" and "0", which match the "1"
                    // comparisons made by GetReturnUrlAsync on the model's rights.
                    var sysParmsRight = UserManager.CurrentUser.HasTechRight(TechRightDelo.SystemParms) ? "1" : "0";
                    var usersRight = UserManager.CurrentUser.HasTechRight(TechRightDelo.Users) ? "1" : "0";

                    // Removing any existing key first lets Add always write the fresh value, even
                    // when the same condition is submitted again.
                    if (loginConditionParams.Items.ContainsKey("TechRightSystemParms"))
                    {
                        loginConditionParams.Items.Remove("TechRightSystemParms");
                    }
                    loginConditionParams.Items.Add("TechRightSystemParms", sysParmsRight);

                    if (loginConditionParams.Items.ContainsKey("TechRightUsers"))
                    {
                        loginConditionParams.Items.Remove("TechRightUsers");
                    }
                    loginConditionParams.Items.Add("TechRightUsers", usersRight);
                    break;
                case "LicenseWarning":

                    if (loginConditionParams.Items.ContainsKey("LicenseWarningChecked"))
                    {
                        loginConditionParams.Items.Remove("LicenseWarningChecked");
                    }

                    // This marks the license warning as acknowledged; GetError returns no error
                    // when its acknowledged flag is set.
                    loginConditionParams.Items.Add("LicenseWarningChecked", "1");
                    break;

                case "Terminate":
                    // The cast requires the session manager to be SessionManagerDelo, and
                    // IsnLclassif must have a value. Only sessions with no App are removed; the
                    // others are kept.
                    var sessions = await ((SessionManagerDelo)SessionManager).GetSessionsByUserIdAsync(UserManager.CurrentUser.IsnLclassif!.Value, cancellationToken);
                    foreach (var session in sessions)
                    {
                        if (session.App == null)
                        {
                            await SessionManager.RemoveSessionAsync(session, cancellationToken);
                        }
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// The flag is set only around SetPasswordAsync, and the finally block clears it even if
        /// the call throws, so later password changes do not inherit it.
        /// </summary>
        private async Task InvokeAutoSetPassword(LoginInputModel inputModel, CancellationToken cancellationToken)
        {
            ((UserManagerDelo)UserManager).AutoSetPassword = true;

            try
            {
                await UserManager.SetPasswordAsync(inputModel.Password, cancellationToken);
            }
            finally
            {
                ((UserManagerDelo)UserManager).AutoSetPassword = false;
            }
        }
        
        /// <summary>
        /// Turns on the base manager's public session cookie for this application.
        /// </summary>
        protected override bool PublicSessionCookieEnabled => true;

        /// <summary>
        /// Looks for the option's result with Error status; SingleOrDefault throws if more than one
        /// such result shares the code. It returns null for no error or an acknowledged warning,
        /// and a failure otherwise.
        /// </summary>
        private static BrirariaSignInResult IsOptionExpired(SubSystemBase option, LicenseComplianceCheckResult licenseCheckResult, bool isTech, bool isLicenseWarningChecked)
        {
            var optionCheck = licenseCheckResult.OptionCheckResults
                .SingleOrDefault(p => p.Code == option.Code && p.Status == OptionValidationStatus.Error);

            if (optionCheck != null)
            {
                var res = GetError(isTech, isLicenseWarningChecked, optionCheck.ErrorMessage, optionCheck.ErrorCode);
                if (res != null) return res;
            }

            return null;
        }

        /// <summary>
        /// Null means the login may go on. Example: isTech true and unacknowledged gives a failure
        /// that carries "LicenseTechWarning", the same code FixLoginConditionInnerAsync handles; a
        /// non-tech user gets a plain failure without a condition code.
        /// </summary>
        private static BrirariaSignInResult GetError(bool isTech, bool isLicenseWarningChecked, string errorMessage, string errorCode, string code = "LicenseTechWarning")
        {
            if (isLicenseWarningChecked)
            {
                return null;
            }

            if (isTech)
            {
                return BrirariaSignInResult.Fail(errorMessage, errorCode, code);
            }

            return BrirariaSignInResult.Fail(errorMessage, errorCode);
        }

        /// <summary>
        /// Inserts or updates one connection-log row per workstation, application name and
        /// ClassifName, then saves at once. The workstation is the remote IP, or "unknown" when
        /// there is none. The OS user is always written as "unknown".
        /// </summary>
        private async Task WriteToConnectionLogAsync(CancellationToken cancellationToken = default)
        {
            var workstation = "unknown";
            var ip = Context.Connection.RemoteIpAddress;
            if (ip != null)
            {
                workstation = ip.ToString();
            }

            var osUser = "unknown";
            // The lookup is read without tracking, so the existing-row branch must attach it with
            // EnsureTracked before changing fields; otherwise the changes would not be saved.
            var connectionLog = await _dataContext.ConnectionLogs.AsNoTracking()
                .FirstOrDefaultAsync(cl => cl.Workstation == workstation
                    && cl.Application == _appInfo.Name
                    && cl.DeloUser == UserManager.CurrentUser.ClassifName, cancellationToken);


            if (connectionLog == null)
            {
                connectionLog = _dataContext.CreateConnectionLog();
                connectionLog.Workstation = workstation;
                connectionLog.Application = _appInfo.Name;
                connectionLog.DeloUser = UserManager.CurrentUser.ClassifName;
                // Timestamps come from IDbDateTime rather than the local clock.
                connectionLog.DateTime = await _dbDateTime.UtcNowAsync(cancellationToken);
                connectionLog.OsUser = osUser;
                connectionLog.Version = _appInfo.AppVersion;
                _dataContext.Add(connectionLog);
            }
            else
            {
                _dataContext.EnsureTracked(connectionLog);
                connectionLog.DateTime = await _dbDateTime.UtcNowAsync(cancellationToken);
                connectionLog.OsUser = osUser;
                connectionLog.Version = _appInfo.AppVersion;
            }

            await _dataContext.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Returns silently if the user cannot be loaded, so nothing is logged for unknown names.
        /// Unrecognised codes write no protocol entry but can still update the connection log.
        /// </summary>
        public async Task WriteToLogAsync(string code, string userName, bool isRegularSession = false, CancellationToken cancellationToken = default)
        {
            if (!await UserManager.LoadUserByUserNameAsync(userName, cancellationToken))
            {
                return;
            }

            if (code == "Login")
            {
                _extProtService.Login(UserManager.CurrentUser.IsnLclassif.ToString());
                _extProtService.Flush();
            }
            else if (code == "Logout")
            {
                _extProtService.Logout();
                _extProtService.Flush();
            }
            else if (code == "ChangePassword" || code == "BindExternal" || code == "UnbindExternal")
            {
                // ChangePassword, BindExternal and UnbindExternal all record the same Update
                // entry. Its message is EXTPROT_3 filled with SurnamePatron and ClassifName,
                // followed by USER_PWD_CHANGE.
                _extProtService.Update(125, UserManager.CurrentUser.IsnLclassif.Value, null, null,
                    UserManager.CurrentUser.SurnamePatron,
                    null, string.Format(ExtProtMessages.EXTPROT_3, UserManager.CurrentUser.SurnamePatron, UserManager.CurrentUser.ClassifName) + ExtProtMessages.USER_PWD_CHANGE);
                _extProtService.Flush();
            }

            // The connection log is written for any code, Logout included, but only for regular
            // sessions.
            if (isRegularSession)
            {
                await WriteToConnectionLogAsync(cancellationToken);
            }
        }

        /// <summary>
        /// A non-empty errorMessage wins over the exception text. When errorMessage is empty, ex
        /// must be non-null.
        /// </summary>
        public async Task WriteErrorToLogAsync(string code, string userName, Exception ex, string errorMessage, string errorCode
            , CancellationToken cancellationToken = default)
        {
            string error;
            if (!string.IsNullOrEmpty(errorMessage))
            {
                error = errorMessage;
            }
            else
            {
                error = ex.Message;
            }
            // Login and logout failures are recorded by name without loading the user. Update
            // failures need a loadable user and are skipped otherwise.
            if (code == "Login")
            {
                _extProtService.FailLogin(error, userName);
                _extProtService.Flush();
            }
            else if (code == "Logout")
            {
                _extProtService.FailLogout(error, userName);
                _extProtService.Flush();
            }
            else if (code == "ChangePassword" || code == "BindExternal" || code == "UnbindExternal")
            {
                var success = await UserManager.LoadUserByUserNameAsync(userName, cancellationToken);
                if (success)
                {
                    _extProtService.FailUpdate(125, UserManager.CurrentUser.IsnLclassif.Value, null, null,
                        UserManager.CurrentUser.SurnamePatron,
                        null, error);
                    _extProtService.Flush();
                }
            }
        }


        /// <summary>
        /// Works on the currently signed-in principal's name, not a name taken from the model.
        /// </summary>
        public async Task<BrirariaSignInResult> ChangePasswordAsync(LoginConditionParamsChangePasswordModel model, CancellationToken cancellationToken = default)
        {
            var userName = Context.User.GetUserName();
            var loadedUser = await UserManager.LoadUserByUserNameAsync(userName, cancellationToken);
            if (!loadedUser)
            {
                return BrirariaSignInResult.Fail(BusinessErrors.WRONG_USER_NAME, "WRONG_USER_NAME");
            }

            // The old password is verified only when one is supplied; any CheckPasswordAsync
            // result other than 0 is treated as a mismatch.
            if (!string.IsNullOrEmpty(model.OldPassword))
            {
                var oldCheckPassword = await UserManager.CheckPasswordAsync(model.OldPassword, cancellationToken);
                if (oldCheckPassword != 0)
                {
                    return BrirariaSignInResult.Fail(BusinessErrors.WRONG_OLD_PASSWORD, "WRONG_OLD_PASSWORD");
                }
            }

            // The policy check sees both passwords, and the new password is set only after it
            // passes.
            var checkPasswordPolicyResult = await UserManager.CheckPasswordPolicyAsync(model.Password, model.OldPassword, cancellationToken);
            if (!checkPasswordPolicyResult.IsSuccess)
            {
                return BrirariaSignInResult.Fail(checkPasswordPolicyResult.Message);
            }
            await UserManager.SetPasswordAsync(model.Password, cancellationToken);
            return BrirariaSignInResult.Success();
        }

        /// <summary>
        /// Binds the signed-in or named user to one external provider account. A temporary-session
        /// cookie is signed out first and issued again only after a successful bind.
        /// </summary>
        public async Task<BrirariaSignInResult> OpenIdBindAsync(ILoginModel model, CancellationToken cancellationToken = default)
        {
            if (model.CurrentScheme() == "BrirariaTempSession")
            {
                await Context.SignOutAsync("BrirariaTempSession");
            }

            var externalProvider = model.ExternalProvider();

            var ticket = await GetOpenIdLoginInfoAsync(externalProvider, cancellationToken);

            var clientClaimId = model.ClientClaimId();
            // An empty client claim id falls back to the NameIdentifier claim.
            if (string.IsNullOrEmpty(clientClaimId))
            {
                clientClaimId = ClaimTypes.NameIdentifier;
            }

            var externalId = ticket.GetClaimValue(clientClaimId);
            var userName = model.UserName();
            
            if (string.IsNullOrEmpty(externalId))
            {
                return BrirariaSignInResult.Fail(string.Format(BusinessErrors.MISSING_CLAIM, ClaimTypes.NameIdentifier), "MISSING_CLAIM", LoginPath, false);
            }

            _logger.LogDebug(
                "Привязка пользователя к внешнему провайдеру. UserName - '{userName}'; ExternalId - '{externalId}'; Provider - '{externalProvider}'",
                userName, externalId, externalProvider);

            var loadedUser = await UserManager.LoadUserByUserNameAsync(userName, cancellationToken);
            if (!loadedUser)
            {
                _logger.LogWarning(BusinessErrors.WRONG_USER_NAME);
                return BrirariaSignInResult.Fail(BusinessErrors.WRONG_USER_NAME, "WRONG_USER_NAME", LoginPath, false);
            }

            // Rejects the bind if the user already has a binding to any provider, or if this
            // provider and external id already belong to anyone.
            if (UserManager.CurrentUser.UserAuthExternalIds.Any() ||
                await _dataContext.UserAuthExternalIds.AnyAsync(u => u.ExternalType == externalProvider &&  u.ExternalId == externalId, cancellationToken))
            {
                _logger.LogWarning("Попытка повтороной привязки пользователя");
                return BrirariaSignInResult.Fail(
                    string.Format(BusinessErrors.ALREADY_BOUND, UserManager.CurrentUser.ClassifName, BusinessErrors.ESIA_NAME, externalId),
                    "ALREADY_BOUND", LoginPath, false);
            }

            var bind = _dataContext.CreateUserAuthExternalId();
            bind.IsnLclassif = UserManager.CurrentUser.IsnLclassif;
            bind.ExternalId = externalId;
            bind.ExternalType = externalProvider;
            _dataContext.Add(bind);

            // The save runs with a mutation context built from the cached user and marked as an
            // Update, so the change goes through the same pipeline as other edits.
            var user = await _userCachingService.GetUserAsync(UserManager.GetUserId(), cancellationToken);
            await _dataContext.SaveChangesAsync(
                _serviceProvider,
                MiddlewareHelper.CreateMutationContext(_dataContext, user,
                    operationType: ExtProtOperationType.Update,
                    cancellationToken: cancellationToken));

            _logger.LogInformation(
                "Привязка пользователя к внешнему провайдеру выполнена успешна. UserName - '{userName}'; ExternalId - '{externalId}'; Provider - '{externalProvider}'",
                userName, externalId, externalProvider);

            if (model.CurrentScheme() == "BrirariaTempSession")
            {
                await TemporarySignInAsync("BrirariaTempSession", model, null, cancellationToken);
            }

            return BrirariaSignInResult.Success();
        }

        /// <summary>
        /// Removes this user's bindings to one provider; it fails with NOT_BOUND when there are
        /// none.
        /// </summary>
        public async Task<BrirariaSignInResult> OpenIdUnbindAsync(string externalProvider, CancellationToken cancellationToken = default)
        {
            var userName = Context.User.GetUserName();

            _logger.LogDebug(
                "Отвязка пользователя от внешнего провайдера. UserName - '{userName}'; Provider - '{externalProvider}'",
                userName, externalProvider);

            var loadedUser = await UserManager.LoadUserByUserNameAsync(userName, cancellationToken);
            if (!loadedUser)
            {
                _logger.LogWarning(BusinessErrors.WRONG_USER_NAME);
                return BrirariaSignInResult.Fail(BusinessErrors.WRONG_USER_NAME, "WRONG_USER_NAME");
            }

            if (!UserManager.CurrentUser.UserAuthExternalIds.Any(u => u.ExternalType == externalProvider))
            {
                _logger.LogWarning("Пользователь не привязан к провайдеру");
                return BrirariaSignInResult.Fail(
                    string.Format(BusinessErrors.NOT_BOUND, BusinessErrors.ESIA_NAME), "NOT_BOUND");
            }

            // All matching rows are removed, not only the first, and only rows for this user and
            // provider.
            foreach (var bind in UserManager.CurrentUser.UserAuthExternalIds.Where(p => p.IsnLclassif == UserManager.CurrentUser.IsnLclassif && p.ExternalType == externalProvider))
            {
                _dataContext.Remove(bind);
            }
            
            var user = await _userCachingService.GetUserAsync(UserManager.GetUserId(), cancellationToken);
            await _dataContext.SaveChangesAsync(
                _serviceProvider,
                MiddlewareHelper.CreateMutationContext(_dataContext, user,
                    operationType: ExtProtOperationType.Update,
                    cancellationToken: cancellationToken));
            // After saving, the in-memory collection is emptied entirely, other providers
            // included, so later checks in this request see no bindings.
            UserManager.CurrentUser.UserAuthExternalIds = [];

            _logger.LogInformation(
                "Отвязка пользователя от внешнего провайдера выполнена успешна. UserName - '{userName}'; Provider - '{externalProvider}'",
                userName, externalProvider);

            return BrirariaSignInResult.Success();
        }
    }
}
