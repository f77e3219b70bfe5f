/*
 * Tests the module's user manager resolved from the host: loading a user by name and checking new
 * passwords against the password policy stored in sys_parm. LoadAsync returns the scope together
 * with the manager so the caller can dispose it after use, and it asserts that loading succeeded.
 * The policy test first shows that a password passes when no PASS parameters exist, which the base
 * constructor ensures. It then inserts one parameter and expects a failure whose message starts
 * with a fixed sentence and contains that rule's text.
 */
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Delo.Identity.Module.Tests;

public class UserManagerDeloTests(DeloFixture fixture) : DeloTestBase(fixture)
{
    private async Task<(IServiceScope, UserManagerDelo)> LoadAsync(string userName)
    {
        var scope = Fixture.Services.CreateScope();
        // The cast throws if the registered manager is of another type.
        var manager = (UserManagerDelo)scope.ServiceProvider.GetRequiredService<IUserManager<IUserCl, long>>();
        Assert.True(await manager.LoadUserByUserNameAsync(userName));
        return (scope, manager);
    }

    [Fact]
    public async Task UnknownUser_IsNotLoaded()
    {
        using var scope = Fixture.Services.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IUserManager<IUserCl, long>>();
        Assert.False(await manager.LoadUserByUserNameAsync("nobody"));
        // A failed load leaves CurrentUser null.
        Assert.Null(manager.CurrentUser);
    }

    /// <summary>
    /// Each row turns on one rule with a password that breaks only that rule. "Abcdef1!" has 8
    /// characters against a minimum of 10. PASS_OLD refuses reuse of the old password "Secret1!".
    /// PASS_LIST is a comma-separated list matched without regard to case, since "password1" is
    /// refused by "Password1".
    /// </summary>
    [Theory]
    [InlineData("PASS_MINLEN", "10", "Abcdef1!", "не меньше 10")]
    [InlineData("PASS_ALF", "1", "12345678!", "буквы")]
    [InlineData("PASS_CASE", "1", "abcdef1!", "строчные и прописные")]
    [InlineData("PASS_NUM", "1", "Abcdefg!", "цифры")]
    [InlineData("PASS_SPEC", "1", "Abcdefg1", "специальные")]
    [InlineData("PASS_OLD", "1", "Secret1!", "отличаться")]
    [InlineData("PASS_LIST", "qwerty, Password1", "password1", "запрещённых")]
    public async Task PasswordPolicy_EachRuleReportsItsText(string parm, string value, string password, string text)
    {
        var (scope, manager) = await LoadAsync(CreateUser());
        using var _ = scope;
        // The second argument is the old password, the same for both checks.
        Assert.True((await manager.CheckPasswordPolicyAsync(password, "Secret1!")).IsSuccess);

        Fixture.Sql($"insert into sys_parm values ('{parm}', '{value}')");
        var result = await manager.CheckPasswordPolicyAsync(password, "Secret1!");
        Assert.False(result.IsSuccess);
        Assert.StartsWith("Пароль не соответствует требованиям политики паролей", result.Message);
        Assert.Contains(text, result.Message);
    }
}
