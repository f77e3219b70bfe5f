/*
 * Exercises the identity module's sign-in and session handling through the host: password and app
 * sign-in, choice of start page, refusals, the failed-attempt counter, session activity and
 * expiry, password change, a second concurrent sign-in with its temporary session, license
 * warnings, theme and language, and sign-out. Most tests act through HTTP clients from
 * DeloTestBase and then count rows in wapi_session, ext_prot, connection_log and user_cl. Two
 * helpers reach inside the host instead: ChangeSessionAsync edits a session through the platform's
 * save path, and SessionManager resolves the module's session manager in a scope with a fake
 * request context. Start pages and refusal codes depend on the user's av_systems, delo_rights and
 * tech_rights flags and on the DB_CLOSED system parameter.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Identity.Module.Tests;

/// <summary>Вход, сессия, смена пароля, условия входа и выход через хост-заглушку.</summary>
public class SignInJobsTests(DeloFixture fixture) : DeloTestBase(fixture)
{
    private const string ArmMain = "/ArmSite/Site/ArmMain.html";

    /// <summary>Изменение сессии пользователя через сохранение платформы (со сбросом кэша сессий).</summary>
    private async Task ChangeSessionAsync(string userName, Action<WapiSession> change)
    {
        using var scope = Fixture.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<DataContext>();
        var isn = await context.UsersCl.Where(u => u.ClassifName == userName).Select(u => u.IsnLclassif).SingleAsync();
        change(await context.Set<WapiSession>().SingleAsync(s => s.Uisn == isn));
        await ((IDataContext)context).SaveChangesAsync(scope.ServiceProvider, context.CreateMutationContext(null));
    }

    /// <summary>Менеджер сессий модуля из области, как в запросе хоста.</summary>
    private static SessionManagerDelo SessionManager(IServiceScope scope)
    {
        // An HttpContext is set on the accessor before the manager is resolved from this scope, so
        // code that reads the current request finds one. The cast throws if the registered manager
        // is of another type.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        return (SessionManagerDelo)scope.ServiceProvider.GetRequiredService<ISessionManager<IWapiSession, long>>();
    }

    [Fact]
    public async Task PasswordSignIn_GivesStartPage_Session_AuditAndConnectionLog()
    {
        var name = CreateUser();
        var client = Client();
        var answer = await LoginAsync(client, name);

        Assert.True(answer.GetProperty("success").GetBoolean());
        Assert.Equal(ArmMain, answer.GetProperty("redirectUrl").GetString());
        Assert.Equal(200, await StatusOfAuthorizedGetAsync(client));
        // Each sign-in gives exactly one session row and one successful LOGIN audit row.
        Assert.Equal(1, Count($"from wapi_session w join user_cl u on u.isn_lclassif = w.uisn where classif_name = '{name}'"));
        Assert.Equal(1, Count($"from ext_prot where oper = 'LOGIN' and success and user_name = '{name}'"));
        // The connection log records the module's application name and version.
        Assert.Equal(1, Count($"from connection_log where delo_user = '{name}' and application = 'Briraria.Delo.Identity' and version = '25.3.0.0'"));
    }

    [Fact]
    public async Task AppSession_ReplacesThatAppsSessions_KeepsSignInSession()
    {
        var name = CreateUser();
        var client = Client();
        await LoginAsync(client, name);
        var isn = Fixture.Scalar<long>($"select isn_lclassif from user_cl where classif_name = '{name}'");
        // A principal for an app sign-in: NameIdentifier carries the user's isn, and the app claim
        // names "Canc".
        var app = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, isn.ToString()),
            new Claim(Briraria.Platform.Identity.Extensions.ClaimsPrincipalExtensions.AppClaim, "Canc")], "app"));
        // Two sessions are created for the same app. The count below shows that the second
        // replaced the first, while the browser session from the password sign-in stays valid.
        for (var i = 0; i < 2; i++)
        {
            using var scope = Fixture.Services.CreateScope();
            await SessionManager(scope).CreateSessionAsync(app);
        }
        Assert.Equal(200, await StatusOfAuthorizedGetAsync(client));
        Assert.Equal(1, Count($"from wapi_session where uisn = {isn} and app = 'Canc'"));
    }

    /// <summary>
    /// Each row gives av_systems, delo_rights, an explicit isn or null, a return URL, DB_CLOSED and
    /// the expected redirect. A 31-character av_systems whose only set flag is the last leads to
    /// the StreamScan page. No DeloWeb flag with admin rights leads to the classifier desk. A
    /// closed database with admin rights gives /classif. User isn 0 with ReturnUrl "docs" goes to
    /// /docs. The fragment of "docs#/a b" is encoded to "/docs#%2Fa+b". Flags "11"/"10" give the
    /// start page, while "1"/"10" give /classif.
    /// </summary>
    [Theory]
    [InlineData("0000000000000000000000000000001", "00", null, null, 0, "/StreamScan.WebPlugin/index.html#/stream-scan-requests")]
    [InlineData("0", "01", null, null, 0, "/classif/#/desk/system")]
    [InlineData("1", "01", null, null, 1, "/classif")]
    [InlineData("1", "00", 0L, "docs", 0, "/docs")]
    [InlineData("1", "00", null, "docs#/a b", 0, "/docs#%2Fa+b")]
    [InlineData("11", "10", null, null, 0, ArmMain)]
    [InlineData("1", "10", null, null, 0, "/classif")]
    public async Task StartPage_FollowsOptionsRightsAndSystemParameters(string avSystems, string deloRights, long? isn, string returnUrl, int dbClosed, string expected)
    {
        var name = CreateUser(avSystems, deloRights, isn: isn);
        // The base constructor resets DB_CLOSED to 0 before the next test, so this change does not
        // leak.
        Fixture.Sql($"update sys_parm set parm_value = '{dbClosed}' where parm_name = 'DB_CLOSED'");
        // Without a return URL, an empty items dictionary is sent.
        var items = returnUrl == null ? new Dictionary<string, string>() : new() { ["ReturnUrl"] = returnUrl };
        var answer = await PostAsync(Client(), "/account/login", new { userName = name, password = "Secret1!", items });
        Assert.Equal(expected, answer.GetProperty("redirectUrl").GetString());
    }

    /// <summary>
    /// DB_CLOSED 2 refuses even an admin, and DB_CLOSED 1 refuses a user without admin rights, both
    /// with LOGIN3. A deleted user on an open database gets USER_LOCKED_OUT. Each refusal leaves
    /// the client without a session and writes one failed LOGIN audit row.
    /// </summary>
    [Theory]
    [InlineData(2, "01", 0, "LOGIN3")]
    [InlineData(1, "00", 0, "LOGIN3")]
    [InlineData(0, "00", 1, "USER_LOCKED_OUT")]
    public async Task ValidateLogin_RefusesClosedDatabaseAndDeletedUser(int dbClosed, string deloRights, int deleted, string code)
    {
        var name = CreateUser(deloRights: deloRights, deleted: deleted);
        Fixture.Sql($"update sys_parm set parm_value = '{dbClosed}' where parm_name = 'DB_CLOSED'");
        var client = Client();
        Assert.Equal(code, (await LoginAsync(client, name)).GetProperty("code").GetString());
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(client));
        Assert.Equal(1, Count($"from ext_prot where oper = 'LOGIN' and not success and user_name = '{name}'"));
    }

    [Fact]
    public async Task WrongPassword_IsCounted_ResetOnSuccess_AndLocksAtMaximum()
    {
        var name = CreateUser();
        // Reads this user's stored failed-attempt counter.
        int Attempts() => Fixture.Scalar<int>($"select login_attempts from user_cl where classif_name = '{name}'");
        Assert.Equal("INVALID_LOGIN", (await LoginAsync(Client(), name, "wrong")).GetProperty("code").GetString());
        Assert.Equal(1, Attempts());
        // A successful sign-in resets the counter to 0.
        Assert.True((await LoginAsync(Client(), name)).GetProperty("success").GetBoolean());
        Assert.Equal(0, Attempts());
        // Five wrong passwords in a row reach the limit. After that, the right password is also
        // refused with the same code, and the counter stays at 5 rather than counting that
        // refusal.
        for (var i = 0; i < 5; i++)
            Assert.Equal("INVALID_LOGIN", (await LoginAsync(Client(), name, "wrong")).GetProperty("code").GetString());
        Assert.Equal("INVALID_LOGIN", (await LoginAsync(Client(), name)).GetProperty("code").GetString());
        Assert.Equal(5, Attempts());
    }

    [Fact]
    public async Task LaterRequests_UpdateActivity_RejectExpired_RequireCookie()
    {
        var name = CreateUser();
        var client = Client();
        await LoginAsync(client, name);
        // An hour of inactivity alone does not end the session: the request succeeds and refreshes
        // last_request_time to the present.
        await ChangeSessionAsync(name, s => s.LastRequestTime = DateTime.UtcNow.AddHours(-1));
        Assert.Equal(200, await StatusOfAuthorizedGetAsync(client));
        Assert.Equal(1, Count($"from wapi_session w join user_cl u on u.isn_lclassif = w.uisn where classif_name = '{name}' and last_request_time > now() - interval '1 minute'"));

        // Once the expiration time has passed, the request is refused and the session row is
        // deleted.
        await ChangeSessionAsync(name, s => s.ExpirationTime = DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(client));
        Assert.Equal(0, Count($"from wapi_session w join user_cl u on u.isn_lclassif = w.uisn where classif_name = '{name}'"));
        // A client without a cookie, or with a session id that matches no row, gets the same 401.
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(Client()));
        var unknownSid = Client();
        unknownSid.DefaultRequestHeaders.Add("Cookie", "BrirariaSession=no-such-sid");
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(unknownSid));
    }

    [Fact]
    public async Task ChangePassword_ChecksOldAndPolicy_ThenOnlyNewPasswordSignsIn()
    {
        var name = CreateUser();
        var client = Client();
        await LoginAsync(client, name);
        // From here on, new passwords must contain a digit; the base constructor removes this row
        // before the next test.
        Fixture.Sql("insert into sys_parm values ('PASS_NUM', '1')");

        // A wrong old password is answered with 400 rather than a JSON code, so the raw body is
        // searched.
        var wrongOld = await client.PostAsJsonAsync("/identity/api/change-password", new { code = "ChangePassword", oldPassword = "nope", password = "Changed2?" });
        Assert.Equal(HttpStatusCode.BadRequest, wrongOld.StatusCode);
        Assert.Contains("WRONG_OLD_PASSWORD", await wrongOld.Content.ReadAsStringAsync());
        // A policy failure comes back as a JSON message that names the failed rule.
        var policy = await PostAsync(client, "/identity/api/change-password", new { code = "ChangePassword", oldPassword = "Secret1!", password = "NoDigits?" });
        Assert.Contains("цифры", policy.GetProperty("message").GetString());
        var changed = await PostAsync(client, "/identity/api/change-password", new { code = "ChangePassword", oldPassword = "Secret1!", password = "Changed2?" });
        Assert.True(changed.GetProperty("success").GetBoolean());
        // The successful change writes one UPDATE audit row whose text has the user name in
        // brackets followed by "Изменены".
        Assert.Equal(1, Count($"from ext_prot where oper = 'UPDATE' and success and info like '%({name}). Изменены%'"));

        // After logout, a fresh client fails with the old password and succeeds with the new one.
        await client.PostAsync("/account/logout", null);
        Assert.Equal("INVALID_LOGIN", (await LoginAsync(Client(), name)).GetProperty("code").GetString());
        Assert.True((await LoginAsync(Client(), name, "Changed2?")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task SecondSignIn_GetsAnotherSession_TerminateCompletesIt()
    {
        var name = CreateUser();
        var first = Client();
        await LoginAsync(first, name);
        var second = Client();
        var answer = await LoginAsync(second, name);
        // With the first session still live, the second sign-in is not completed: it gets
        // ANOTHER_SESSION and is sent to the terminate page.
        Assert.Equal("ANOTHER_SESSION", answer.GetProperty("code").GetString());
        Assert.Equal("/identity/terminate", answer.GetProperty("redirectUrl").GetString());
        // That temporary session is not authorized for other API calls, such as change-password.
        Assert.Equal(401, (int)(await second.PostAsJsonAsync("/identity/api/change-password", new { code = "ChangePassword" })).StatusCode);

        // Terminate ends the first client's session and turns the second into a full session.
        var terminated = await PostAsync(second, "/identity/api/terminate", new { code = "Terminate" });
        Assert.Equal(ArmMain, terminated.GetProperty("redirectUrl").GetString());
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(first));
        Assert.Equal(200, await StatusOfAuthorizedGetAsync(second));
    }

    /// <summary>
    /// Both clients sign in, so the second gets a temporary session; the first then logs out.
    /// Posting the warning's code from the temporary session completes the sign-in. The tech
    /// warning sends tech_rights "01" to the licensing parameters and "10" to the user parameters,
    /// while the plain warning goes to the start page.
    /// </summary>
    [Theory]
    [InlineData("license-tech-warning", "LicenseTechWarning", "01", "/classif/#/parameters/licensing")]
    [InlineData("license-tech-warning", "LicenseTechWarning", "10", "/classif/#/user_param")]
    [InlineData("license-warning", "LicenseWarning", "01", ArmMain)]
    public async Task LicenseWarnings_FromTempSession_CompleteSignIn(string endpoint, string code, string techRights, string expected)
    {
        var name = CreateUser(techRights: techRights);
        var first = Client();
        await LoginAsync(first, name);
        var second = Client();
        await LoginAsync(second, name);
        await first.PostAsync("/account/logout", null);

        var answer = await PostAsync(second, $"/identity/api/{endpoint}", new { code });
        Assert.Equal(expected, answer.GetProperty("redirectUrl").GetString());
        Assert.Equal(200, await StatusOfAuthorizedGetAsync(second));
    }

    [Fact]
    public async Task ThemeAndLanguage_ComeFromSystemParameters()
    {
        // The base constructor does not reset LANGUAGE, so it is set back to ru in finally even if
        // the assertion fails.
        Fixture.Sql("update sys_parm set parm_value = 'en' where parm_name = 'LANGUAGE'");
        try
        {
            // The JSON text is compared exactly, spacing included.
            Assert.Equal("{\"language\": \"en\", \"theme\": \"default\"}", await Client().GetStringAsync("/identity/api/theme-and-language"));
        }
        finally
        {
            Fixture.Sql("update sys_parm set parm_value = 'ru' where parm_name = 'LANGUAGE'");
        }
    }

    [Fact]
    public async Task SignOut_LogsRemovesSessionAndClearsCookie()
    {
        var name = CreateUser();
        var client = Client();
        await LoginAsync(client, name);
        // isl_sid is the numeric session id, kept so the test can check afterwards that the
        // manager no longer maps it to a sid.
        var sessionId = Fixture.Scalar<long>($"select isl_sid from wapi_session w join user_cl u on u.isn_lclassif = w.uisn where classif_name = '{name}'");
        var response = await client.PostAsync("/account/logout", null);

        // The cookie is cleared by a Set-Cookie header with an empty value.
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("BrirariaSession=;"));
        Assert.Equal(1, Count($"from ext_prot where oper = 'LOGOUT' and success and user_name = '{name}'"));
        Assert.Equal(0, Count($"from wapi_session w join user_cl u on u.isn_lclassif = w.uisn where classif_name = '{name}'"));
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(client));
        using var scope = Fixture.Services.CreateScope();
        // After logout, the manager finds no sid for the former session id.
        Assert.Null(await SessionManager(scope).GetSidBySessionIdAsync(sessionId.ToString()));
    }
}
