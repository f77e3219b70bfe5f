/*
 * Tests Windows sign-in through an Authorization header and the passing of a session between two
 * hosts of the application. The first test maps an OS login name to a user and checks that an
 * unknown name neither signs in nor opens a session for the user whose isn is 0. The second builds
 * two hosts from the fixture and routes host A's named "Backends" HttpClient to host B's in-memory
 * server. It checks that a request forwarded through A's /platform/backends/B path is authorized,
 * while host B refuses the same session id sent to it directly.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Identity.Module.Tests;

public class WindowsAndCrossHostTests(DeloFixture fixture) : DeloTestBase(fixture)
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task WindowsSignIn_MapsOsNameToUser(bool known)
    {
        var name = CreateUser();
        CreateUser(isn: 0); // GetUserIsnByNameOS отвечает 0, когда пользователь ОС не найден
        // Sessions of user 0 are counted beforehand, so the test can show that an unknown OS name
        // did not open one.
        var sessionsOfIsn0 = Count("from wapi_session where uisn = 0");
        var client = Client();
        // The header carries a domain-qualified OS name; the stranger case uses a name that no
        // user has.
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Negotiate CORP\\{(known ? name : "stranger")}");
        var answer = await PostAsync(client, "/account/windows-login", new { });
        Assert.Equal(known, answer.GetProperty("success").GetBoolean());
        // The header is dropped, so the probe below is authorized only by the session cookie from
        // the sign-in.
        client.DefaultRequestHeaders.Remove("Authorization");
        Assert.Equal(known ? 200 : 401, await StatusOfAuthorizedGetAsync(client));
        Assert.Equal(sessionsOfIsn0, Count("from wapi_session where uisn = 0"));
    }

    [Fact]
    public async Task SessionCrossesToAnotherBackend_OnlyThroughHttpIdentityHelper()
    {
        // backendB is an unchanged copy of the host. backendA gets B's address under Backends:B
        // and a "Backends" client whose handler calls backendB's test server in memory.
        using var backendB = Fixture.WithWebHostBuilder(_ => { });
        using var backendA = Fixture.WithWebHostBuilder(b => b
            .UseSetting("Backends:B", "http://backend-b")
            .ConfigureServices(s => s.AddHttpClient("Backends").ConfigurePrimaryHttpMessageHandler(() => backendB.Server.CreateHandler())));
        var name = CreateUser();
        var client = Client(backendA);
        await LoginAsync(client, name);

        // The forwarded request is authorized and answers false, since the new user has no
        // binding.
        var viaHelper = await client.GetAsync("/platform/backends/B/identity/api/user-has-external-id?externalType=Esia");
        Assert.Equal(HttpStatusCode.OK, viaHelper.StatusCode);
        Assert.Equal("false", await viaHelper.Content.ReadAsStringAsync());

        var direct = backendB.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://backend-b") });
        // The sid column holds the cookie value of the session created by signing in on A.
        var cookie = Fixture.Scalar<string>($"select sid from wapi_session w join user_cl u on u.isn_lclassif = w.uisn where classif_name = '{name}'");
        direct.DefaultRequestHeaders.Add("Cookie", $"BrirariaSession={cookie}");
        // Sent straight to B, the same cookie is refused, and afterwards no session row with this
        // sid remains.
        Assert.Equal(401, await StatusOfAuthorizedGetAsync(direct));
        Assert.Equal(0, Count($"from wapi_session where sid = '{cookie}'"));
    }
}
