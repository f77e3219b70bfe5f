using System.Security.Claims;
using Briraria.Delo.Identity.Module.Services;
using Briraria.Delo.Platform.Storage.Extensions;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Identity.Module.Tests;

public class SessionManagerDeloTests(DeloFixture fixture) : DeloTestBase(fixture)
{
    private const string SessionIdClaim = "http://schemas.briraria.ru/platform/identity/claims/eossessionid";

    private IServiceScope Scope(out SessionManagerDelo manager)
    {
        var scope = Fixture.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        manager = (SessionManagerDelo)scope.ServiceProvider.GetRequiredService<ISessionManager<IWapiSession, long>>();
        return scope;
    }

    private async Task<(string SessionId, string Sid)> CreateAsync(long uisn)
    {
        using var _ = Scope(out var manager);
        var principal = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, uisn.ToString())], "test"));
        var result = await manager.CreateSessionAsync(principal);
        return (result.SessionId, await manager.GetSidBySessionIdAsync(result.SessionId));
    }

    [Fact]
    public async Task Create_GivesSidAndClaims()
    {
        var name = CreateUser(isn: 3001);
        var (sessionId, sid) = await CreateAsync(3001);
        using var _ = Scope(out var manager);

        var claims = (await manager.GetClaimsAsync(sid)).ToList();
        Assert.Equal("3001", claims.Single(c => c.Type == ClaimTypes.NameIdentifier).Value);
        Assert.Equal(name, claims.Single(c => c.Type == ClaimTypes.Name).Value);
        Assert.Equal(sessionId, claims.Single(c => c.Type == SessionIdClaim).Value);
        Assert.Empty(await manager.GetClaimsAsync("no-such-sid"));
        Assert.False(await manager.IsSessionExpiredAsync(await manager.GetSessionBySidAsync(sid)));
    }

    [Fact]
    public async Task Expiry_FollowsTheDatabaseClock_AndActivityMovesIt()
    {
        CreateUser(isn: 3002);
        var (sessionId, sid) = await CreateAsync(3002);
        Fixture.Sql($"update wapi_session set expiration_time = now() - interval '1 minute', last_request_time = now() - interval '1 hour' where sid = '{sid}'");
        using var _ = Scope(out var manager);

        var session = await manager.GetSessionAsync(long.Parse(sessionId));
        Assert.True(await manager.IsSessionExpiredAsync(session));

        await manager.UpdateSessionActivityAsync(session, new ClaimsPrincipal());
        session = await manager.GetSessionAsync(long.Parse(sessionId));
        Assert.False(await manager.IsSessionExpiredAsync(session));
        Assert.True(session.LastRequestTime > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task Remove_DeletesRow_AndCacheForgetsAtOnce()
    {
        CreateUser(isn: 3003);
        var (sessionId, sid) = await CreateAsync(3003);
        var cache = Fixture.Services.GetRequiredService<WapiSessionCachingService>();
        Assert.NotNull(await cache.GetWapiSessionAsync(long.Parse(sessionId)));
        using var _ = Scope(out var manager);

        await manager.RemoveSessionAsync(await manager.GetSessionBySidAsync(sid));
        Assert.Null(await manager.GetSessionBySidAsync(sid));
        Assert.Null(await cache.GetWapiSessionAsync(sid));
        Assert.Empty(await manager.GetClaimsAsync(sid));
    }
}
