using System.Net;
using System.Text;
using Mdm.Dock;
using Xunit;

namespace Mdm.Connect.Tests;

public class ConnectApiResponseTests
{
    private static HttpResponseMessage Response(HttpStatusCode status, string body) => new(status)
    {
        Content = new StringContent(body, Encoding.UTF8),
        RequestMessage = new HttpRequestMessage(HttpMethod.Post, "https://connect.test/api/v1/dock/devices"),
    };

    [Fact]
    public async Task SuccessEnvelopeGivesItsData()
    {
        var data = await ConnectApiResponse.ReadAsync(Response(HttpStatusCode.OK,
            """{"success":true,"data":{"total":3}}"""));

        Assert.Equal(3, data.GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task FailureEnvelopeThrowsTheErrorCodeMessageAndStatus()
    {
        var error = await Assert.ThrowsAsync<ConnectApiException>(() => ConnectApiResponse.ReadAsync(Response(HttpStatusCode.Forbidden,
            """{"success":false,"error":{"code":"CODE_REVOKED","message":"Mã đã bị thu hồi."}}""")));
        Assert.Equal("CODE_REVOKED", error.Code);
        Assert.Equal("Mã đã bị thu hồi.", error.Message);
        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);

        var bare = await Assert.ThrowsAsync<ConnectApiException>(() => ConnectApiResponse.ReadAsync(Response(HttpStatusCode.OK,
            """{"success":false}""")));
        Assert.Equal("", bare.Code);
        Assert.Equal("Yêu cầu chưa hoàn tất. Hãy kiểm tra trạng thái rồi thử lại.", bare.Message);
    }

    [Fact]
    public async Task NonJsonNotFoundNamesTheServerHost()
    {
        var error = await Assert.ThrowsAsync<ConnectApiException>(() => ConnectApiResponse.ReadAsync(Response(HttpStatusCode.NotFound,
            "Cannot POST /api/v1/dock/devices")));

        Assert.Contains("connect.test", error.Message);
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Theory]
    [InlineData("<html><body>Bad gateway</body></html>")]
    [InlineData("   ")]
    public async Task HtmlOrEmptyFaultBodyIsNeverEchoed(string body)
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => ConnectApiResponse.ReadAsync(Response(HttpStatusCode.BadGateway, body)));

        Assert.Equal("HTTP 502: Máy chủ không trả dữ liệu API. Hãy thử lại sau.", error.Message);
    }

    [Fact]
    public async Task OtherFaultTextIsCutAt240Characters()
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => ConnectApiResponse.ReadAsync(Response(HttpStatusCode.InternalServerError,
            new string('x', 300))));

        Assert.Equal("HTTP 500: " + new string('x', 240), error.Message);
    }

    [Theory]
    [InlineData("""[{"success":true}]""", "Máy chủ trả dữ liệu API không hợp lệ.")]
    [InlineData("""{"success":true}""", "Máy chủ thiếu kết quả yêu cầu.")]
    public async Task MalformedEnvelopesAreRefused(string body, string message)
    {
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => ConnectApiResponse.ReadAsync(Response(HttpStatusCode.OK, body)));

        Assert.Equal(message, error.Message);
    }
}
