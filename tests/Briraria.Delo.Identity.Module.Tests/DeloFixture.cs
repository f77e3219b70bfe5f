/*
 * Sets up one in-memory host of the application for all tests of the "delo" collection and reloads
 * the database schema from a SQL script when the host is built. Fixture.Sql and Fixture.Scalar run
 * raw SQL through the host's DataContext, each in its own service scope, so tests can arrange and
 * inspect data directly. DeloTestBase resets the closed-database flag and the password-policy
 * parameters for each test, creates users with a known password, and gives HTTP helpers that log
 * in and probe whether a client's session is authorized. Test parallelization is switched off for
 * the assembly because every test shares this database.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Briraria.Delo.Platform.Storage.Model;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briraria.Delo.Identity.Module.Tests;

/// <summary>Хост-заглушка платформы с модулем, на базе delo (схема загружается заново).</summary>
public class DeloFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// The repository root is everything in the base directory before "/tests/"; if the path has no
    /// such segment, IndexOf gives -1 and the range throws, so the fixture cannot be built. Reading
    /// Services inside Sql starts the host first, so the script runs through the host's own
    /// DataContext.
    /// </summary>
    public DeloFixture()
    {
        var root = AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("/tests/", StringComparison.Ordinal)];
        Sql(File.ReadAllText(Path.Combine(root, "stubs/Briraria.Platform/delo-stand-in.sql")));
    }

    public void Sql(string sql)
    {
        using var scope = Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<DataContext>().Database.ExecuteSqlRaw(sql);
    }

    /// <summary>
    /// The query is wrapped as one column named Value because EF Core's SqlQueryRaw reads a scalar
    /// result type from a column of that name. For example, Count turns "from user_cl" into select
    /// (select count(*) from user_cl) as "Value". Single throws unless exactly one row comes back.
    /// </summary>
    public T Scalar<T>(string sql)
    {
        using var scope = Services.CreateScope();
        var query = $"select ({sql}) as \"Value\"";
        return scope.ServiceProvider.GetRequiredService<DataContext>().Database.SqlQueryRaw<T>(query).AsEnumerable().Single();
    }
}

[CollectionDefinition("delo")]
public class DeloCollection : ICollectionFixture<DeloFixture>;

[Collection("delo")]
public abstract class DeloTestBase
{
    /// <summary>
    /// Shared by every test class deriving from this base and never reset, so generated ids and
    /// names stay unique for the whole run.
    /// </summary>
    private static int _nextIsn = 2000;
    protected readonly DeloFixture Fixture;

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test: the
    /// database is reopened and all PASS parameters left by earlier tests are removed. Other
    /// parameters, such as LANGUAGE, are not reset here.
    /// </summary>
    protected DeloTestBase(DeloFixture fixture)
    {
        Fixture = fixture;
        fixture.Sql("update sys_parm set parm_value = '0' where parm_name = 'DB_CLOSED'; delete from sys_parm where parm_name like 'PASS%'");
    }

    /// <summary>Новый пользователь с паролем Secret1!; флаги: AV_SYSTEMS[0] DeloWeb, DELO_RIGHTS[1] админ.</summary>
    protected string CreateUser(string avSystems = "1", string deloRights = "00", string techRights = "00", long? isn = null, int deleted = 0)
    {
        // With no isn given, the id and the name take consecutive counter values; for example,
        // starting from 2000, the first call gives id 2001 and name user2002. With an explicit
        // isn, only the name advances the counter.
        var id = isn ?? Interlocked.Increment(ref _nextIsn);
        var name = $"user{Interlocked.Increment(ref _nextIsn)}";
        // The delete lets a fixed isn such as 0 be reused across tests. The Oracle login is the
        // upper-cased name, and its verifier comes from the oracle_s_hash function of the loaded
        // script, so Secret1! signs in. Values go into the SQL text as given.
        Fixture.Sql($"""
            delete from user_cl where isn_lclassif = {id};
            insert into user_cl (isn_lclassif, classif_name, surname_patron, deleted, av_systems, delo_rights, tech_rights, oracle_id, os_login)
            values ({id}, '{name}', 'Фамилия {name}', {deleted}, '{avSystems}', '{deloRights}', '{techRights}', '{name.ToUpperInvariant()}', '{name}@corp');
            insert into dbms_login values ('{name.ToUpperInvariant()}', oracle_s_hash('Secret1!'));
            """);
        return name;
    }

    protected int Count(string sql) => Fixture.Scalar<int>($"select count(*) {sql}");

    /// <summary>
    /// Redirects are not followed, so tests can read redirect status codes and Location headers.
    /// Each call creates a new client with its own cookies and therefore its own session.
    /// </summary>
    protected HttpClient Client(WebApplicationFactory<Program> factory = null)
        => (factory ?? Fixture).CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// The body is parsed as JSON whatever the status code, so a reply that is not JSON makes this
    /// throw.
    /// </summary>
    protected static async Task<JsonElement> PostAsync(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    protected static Task<JsonElement> LoginAsync(HttpClient client, string userName, string password = "Secret1!")
        => PostAsync(client, "/account/login", new { userName, password });

    /// <summary>
    /// Used as a probe: the status of this request (200 or 401 in the tests) shows whether the
    /// client's cookie still holds a usable session.
    /// </summary>
    protected static async Task<int> StatusOfAuthorizedGetAsync(HttpClient client)
        => (int)(await client.GetAsync("/identity/api/user-has-external-id?externalType=Esia")).StatusCode;
}
