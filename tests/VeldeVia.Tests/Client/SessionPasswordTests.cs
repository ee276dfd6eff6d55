using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class SessionPasswordTests
{
    [Fact]
    public void HasTheAskedLengthAndNoCharacterThatReadsLikeAnother()
    {
        var passwords = Enumerable.Range(0, 200).Select(_ => SessionPassword.Generate(6)).ToList();

        Assert.All(passwords, p => Assert.Equal(6, p.Length));
        var used = string.Concat(passwords);
        Assert.All(used, c => Assert.Contains(c, SessionPassword.Alphabet));
        Assert.DoesNotContain(used, c => "0o1liI".Contains(c));
        Assert.True(passwords.Distinct().Count() > 190);
    }
}
