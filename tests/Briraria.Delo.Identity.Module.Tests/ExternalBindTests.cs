/*
 * Drives the binding of a signed-in user to the stub external provider "Esia" over HTTP and checks
 * the JSON answers, the stored bindings and the audit table. BindAsync walks the redirects of one
 * binding attempt, and Bound counts the user's stored bindings, so each test can compare the
 * response with what was stored. The tests cover a full bind, check and unbind round trip;
 * refusals of a second binding, a missing external id and a provider error; and binding from a
 * temporary session.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Briraria.Delo.Identity.Module.Tests;

/// <summary>Привязка к внешнему провайдеру (заглушка "Esia"): bind, провайдер, bind-callback, проверка, отвязка.</summary>
public class ExternalBindTests(DeloFixture fixture) : DeloTestBase(fixture)
{
    /// <summary>bind -> провайдер (externalId или error) -> bind-callback.</summary>
    private static async Task<HttpResponseMessage> BindAsync(HttpClient client, string provider, string returnUrl = null)
    {
        var items = new Dictionary<string, string> { ["ExternalProvider"] = "Esia" };
        if (returnUrl != null)
            items["ReturnUrl"] = returnUrl;
        var challenge = await client.PostAsJsonAsync("/identity/api/bind", new { items });
        Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
        var callback = await client.GetAsync(challenge.Headers.Location + provider);
        return await client.GetAsync(callback.Headers.Location);
    }

    private static async Task<string> CodeAsync(HttpResponseMessage response)
        => (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString();

    /// <summary>
    /// The unbind body names the same provider as bind and is shared by the tests.
    /// </summary>
    private static readonly object Unbind = new { items = new Dictionary<string, string> { ["ExternalProvider"] = "Esia" } };

    /// <summary>
    /// Counts only the named user's Esia bindings, so it gives 0 or 1 in these tests.
    /// </summary>
    private int Bound(string name) => Fixture.Scalar<int>(
        $"select count(*) from user_auth_external_id e join user_cl u using (isn_lclassif) where classif_name = '{name}' and external_type = 'Esia'");

    [Fact]
    public async Task Bind_Check_Unbind_RoundTrip()
    {
        var name = CreateUser();
        var client = Client();
        await LoginAsync(client, name);

        var bound = await (await BindAsync(client, $"&externalId=ext-{name}", "docs#/x")).Content.ReadFromJsonAsync<JsonElement>();
        // The return URL "docs#/x" comes back rooted and with its fragment encoded, as
        // "/docs#%2Fx".
        Assert.Equal("/docs#%2Fx", bound.GetProperty("redirectUrl").GetString());
        Assert.Equal(1, Bound(name));
        Assert.Equal("true", await client.GetStringAsync("/identity/api/user-has-external-id?externalType=Esia"));
        // The check is per provider type: an Esia binding gives false for any other type.
        Assert.Equal("false", await client.GetStringAsync("/identity/api/user-has-external-id?externalType=Other"));

        var unbound = await PostAsync(client, "/identity/api/unbind", Unbind);
        Assert.True(unbound.GetProperty("success").GetBoolean());
        Assert.Equal(0, Bound(name));
        // Two successful UPDATE audit rows mention the user: one for the bind and one for the
        // unbind.
        Assert.Equal(2, Count($"from ext_prot where oper = 'UPDATE' and success and info like '%({name})%'"));
        var again = await PostAsync(client, "/identity/api/unbind", Unbind);
        // Unbinding when nothing is bound is refused with its own code rather than succeeding
        // again.
        Assert.Equal("NOT_BOUND", again.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Bind_RefusesSecondBinding_MissingClaim_AndProviderError()
    {
        var name = CreateUser();
        var client = Client();
        await LoginAsync(client, name);
        await BindAsync(client, $"&externalId=ext-{name}");

        // Order matters here. The first BindAsync leaves one binding, so this attempt hits
        // ALREADY_BOUND; the next one sends no externalId and reports MISSING_CLAIM.
        Assert.Equal("ALREADY_BOUND", await CodeAsync(await BindAsync(client, "&externalId=another")));
        Assert.Equal("MISSING_CLAIM", await CodeAsync(await BindAsync(client, "")));
        var error = await BindAsync(client, "&error=access_denied");
        // A provider error is not answered with a JSON code: it gives 400 with the error text as a
        // plain body.
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        Assert.Equal("access_denied", await error.Content.ReadAsStringAsync());
        // None of the refused attempts changed the stored binding.
        Assert.Equal(1, Bound(name));
    }

    [Fact]
    public async Task Bind_FromTempSession_KeepsTheTempSession()
    {
        var name = CreateUser();
        await LoginAsync(Client(), name);
        // The first client's session is still live, so this second login of the same user gets
        // only a temporary session.
        var temp = Client();
        await LoginAsync(temp, name);

        var bound = await BindAsync(temp, $"&externalId=ext-{name}");
        Assert.Equal(HttpStatusCode.OK, bound.StatusCode);
        Assert.Equal(1, Bound(name));
        // Only one UPDATE audit row exists here, for the bind.
        Assert.Equal(1, Count($"from ext_prot where oper = 'UPDATE' and success and info like '%({name})%'"));
        // Terminate still works afterwards, which shows that binding left the temporary session in
        // place; it answers with the start page.
        Assert.Equal("/ArmSite/Site/ArmMain.html", (await PostAsync(temp, "/identity/api/terminate", new { code = "Terminate" })).GetProperty("redirectUrl").GetString());
    }
}
