using System.Text;
using Signaling;

namespace VeldeVia.Tests.Engine;

public class JwtExpiryTests
{
    private static string Part(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void ReadsTheExpiryOfAWellFormedToken()
    {
        var token = Part("{\"alg\":\"HS256\"}") + "." + Part("{\"sub\":\"a?b>\",\"exp\":1800000000}") + ".sig";

        Assert.Equal(new DateTime(2027, 1, 15, 8, 0, 0, DateTimeKind.Utc), JwtExpiry.TryRead(token));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not-a-jwt")]
    [InlineData("a.%%%.c")]
    [InlineData("eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJ4In0.sig")]
    [InlineData("eyJhbGciOiJIUzI1NiJ9.WzFd.sig")]
    public void MalformedOrExpiryLessTokensGiveNull(string token)
    {
        Assert.Null(JwtExpiry.TryRead(token));
    }
}
