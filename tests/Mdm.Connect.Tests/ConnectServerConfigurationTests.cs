using Mdm.Dock;
using Xunit;

namespace Mdm.Connect.Tests;

public class ConnectServerConfigurationTests
{
    [Theory]
    [InlineData("https://dev-api.belvevio.vn/", null, ConnectServerConfiguration.DevBaseUrl)]
    [InlineData("https://portal.example", "https://dev-api.belvevio.vn", ConnectServerConfiguration.DevBaseUrl)]
    [InlineData("https://portal.example", "ftp://belvevio.vn", ConnectServerConfiguration.ProductionBaseUrl)]
    public void ResolveBaseUrlPicksSavedThenFallbackThenDefault(string saved, string? fallback, string expected)
    {
        Assert.Equal(expected, ConnectServerConfiguration.ResolveBaseUrl(saved, fallback));
    }

    [Theory]
    [InlineData("ftp://belvevio.vn")]
    [InlineData("https://admin:secret@belvevio.vn")]
    [InlineData("https://belvevio.vn/?tenant=a")]
    [InlineData("https://belvevio.vn/#top")]
    [InlineData("belvevio.vn")]
    public void TryNormalizeBaseUrlRefusesWhatIsNotAPlainServer(string value)
    {
        Assert.False(ConnectServerConfiguration.TryNormalizeBaseUrl(value, out var normalized));
        Assert.Equal("", normalized);
    }

    [Fact]
    public void TryNormalizeBaseUrlDropsTheTrailingSlash()
    {
        Assert.True(ConnectServerConfiguration.TryNormalizeBaseUrl(" https://dev-api.belvevio.vn/connect/ ", out var normalized));
        Assert.Equal("https://dev-api.belvevio.vn/connect", normalized);
    }

    [Theory]
    [InlineData("https://belvevio.vn", "acme", "https://acme.belvevio.vn/")]
    [InlineData("https://dev-api.belvevio.vn", "acme-2", "https://acme-2.belvevio.vn/")]
    [InlineData("https://belvevio.vn", "Acme_Shop", "https://belvevio.vn/")]
    [InlineData("https://belvevio.vn", null, "https://belvevio.vn/")]
    [InlineData("http://localhost:8386", "acme", "http://localhost:8386/")]
    public void ManagementPortalIsTheTenantSubdomainOfBelvevio(string server, string? slug, string expected)
    {
        Assert.Equal(expected, ConnectServerConfiguration.ManagementPortal(server, slug).AbsoluteUri);
    }
}
