using VeldeVia.Client.Services;

namespace VeldeVia.Tests.Client;

public class SessionIdParserTests
{
    [Theory]
    [InlineData("VeldeVia ID: 1234567890\nPassword: abc123", "1234567890")]
    [InlineData("12345678901", "12345678901")]
    public void TheTenDigitAppIdIsTakenOutOfPastedTextAndLongerRunsStayAsTyped(string typed, string expected)
    {
        Assert.Equal(expected, SessionIdParser.Normalize(typed));
    }

    [Theory]
    [InlineData("123 456", true, "123456")]
    [InlineData("123-456", true, "123456")]
    [InlineData("1234567890", false, "")]
    [InlineData("1234567", false, "")]
    public void ASixDigitSessionCodeIsRecognisedButAnAppIdOrOtherCountsAreNot(string typed, bool isCode, string code)
    {
        Assert.Equal(isCode, SessionIdParser.TryExtractSessionCode(typed, out var found));
        Assert.Equal(code, found);
    }
}
