/*
 * Checks the password hash comparer against four precomputed verifiers of one password: two in SQL
 * Server form, two in Oracle form, plus one Oracle string with an extra ";H:" section appended.
 * Each verifier must accept the right password and reject one that differs only in its last
 * character. A verifier whose format prefix is not recognized must make either comparison method
 * throw ArgumentException rather than return false.
 */
using Briraria.Delo.Identity.Module.Utils;

namespace Briraria.Delo.Identity.Module.Tests;

public class DbmsPasswordHashComparerTests
{
    // Верификаторы пароля "Secret1!", посчитанные независимо (SQL Server 0100/0200, Oracle S:/T:)
    private const string SqlServer2005 = "01000A1B2C3D9B8BDC29D919FA373F065A39F89AB25C5A734D3D";
    private const string SqlServer2012 = "02000A1B2C3D83E7B2487DC09105D6DCD8029DF04241FAA36ED2C61B00D58C1309B8D499DDA1CA7BD75899B2A0F5741D2FB0B29C4B0A56765309C9C8A731D79B5DB7AB3E2B9B";
    private const string Oracle11G = "S:30DDC3C0D01813BE2E947014CCA618B229E03A9E00112233445566778899";
    private const string Oracle12G = "T:BD86A8421CC06D3620C04955162BC21F7689D79BCCAD5BD8F249C3F5612E8137B9ADE198D4028A6742E338D4C7D60D2B6BD9B2B1C1FC9CEF37D7CEBDE324B6CB000102030405060708090A0B0C0D0E0F";

    [Theory]
    [InlineData(SqlServer2005)]
    [InlineData(SqlServer2012)]
    public void SqlServer_RightPasswordMatches_WrongDoesNot(string hash)
    {
        Assert.True(DbmsPasswordHashComparer.CompareSqlServer(hash, "Secret1!"));
        // "Secret1?" differs from the right password in one character only, so this shows that the
        // comparison depends on the whole password.
        Assert.False(DbmsPasswordHashComparer.CompareSqlServer(hash, "Secret1?"));
    }

    /// <summary>
    /// The third row appends a further section after a semicolon, so the match must still succeed
    /// when extra sections follow the T: verifier.
    /// </summary>
    [Theory]
    [InlineData(Oracle11G)]
    [InlineData(Oracle12G)]
    [InlineData(Oracle12G + ";H:0123")]
    public void Oracle_RightPasswordMatches_WrongDoesNot(string hash)
    {
        Assert.True(DbmsPasswordHashComparer.CompareOracle(hash, "Secret1!"));
        Assert.False(DbmsPasswordHashComparer.CompareOracle(hash, "Secret1?"));
    }

    [Fact]
    public void UnknownPrefix_IsRejected()
    {
        // Keeps the body of Oracle11G but swaps its two-character "S:" prefix for "X:", so only
        // the prefix can cause the exception.
        Assert.Throws<ArgumentException>(() => DbmsPasswordHashComparer.CompareOracle("X:" + Oracle11G[2..], "Secret1!"));
        // The same check for SQL Server: the first four characters become "0300", which matches
        // neither header named in the comment on the constants.
        Assert.Throws<ArgumentException>(() => DbmsPasswordHashComparer.CompareSqlServer("0300" + SqlServer2005[4..], "Secret1!"));
    }
}
