/*
 * Turns an HTTP response from the API backend into the object under its "data" property, or throws
 * with a user-facing message. The reply is expected to be a JSON object whose "success" is true.
 * When the server reports failure, ReadAsync throws ConnectApiException with the server's code and
 * message. Unparseable bodies and malformed envelopes throw a plain HttpRequestException instead.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Mdm.Dock;

/// <summary>
/// Code is the server's error code string, or empty when the reply had none or was a non-JSON 404.
/// The status code passes through to HttpRequestException.StatusCode.
/// </summary>
internal sealed class ConnectApiException : HttpRequestException
{
    internal string Code { get; }

    internal ConnectApiException(string code, string message, HttpStatusCode? statusCode)
        : base(message, null, statusCode) => Code = code;
}

internal static class ConnectApiResponse
{
    internal static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        // The whole body is read as text first, so it can be parsed and, if parsing fails, shown
        // as a snippet.
        var text = await response.Content.ReadAsStringAsync();
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            // A non-JSON 404 comes from an older backend that lacks this
            // endpoint: tell the admin the server has no such capability.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ConnectApiException("",
                    $"Máy chủ {response.RequestMessage?.RequestUri?.Host} chưa có chức năng này (bản backend cũ hơn Connect). Cập nhật backend hoặc dùng mã Connect của belvevio.vn.",
                    response.StatusCode);
            }

            // HTML or empty fault bodies are never echoed; other text is
            // shortened to a bounded message.
            var snippet = text.Trim();
            // Example: a 502 whose body is 500 characters of plain text becomes "HTTP 502: "
            // followed by its first 240 characters. This exception carries no StatusCode.
            if (snippet.StartsWith('<') || snippet.Length == 0)
            {
                snippet = "Máy chủ không trả dữ liệu API. Hãy thử lại sau.";
            }
            else if (snippet.Length > 240)
            {
                snippet = snippet[..240];
            }
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {snippet}");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new HttpRequestException("Máy chủ trả dữ liệu API không hợp lệ.");
            }
            // Any non-2xx status, or a "success" that is not the JSON literal true (a string
            // "true" also fails), is an error. Example:
            // {"success":false,"error":{"code":"X","message":"Y"}} throws with Code "X" and
            // message "Y"; without a string message, generic text is used.
            if (!response.IsSuccessStatusCode
                || !root.TryGetProperty("success", out var success)
                || success.ValueKind != JsonValueKind.True)
            {
                var detail = root.TryGetProperty("error", out var error)
                             && error.ValueKind == JsonValueKind.Object
                             && error.TryGetProperty("message", out var message)
                             && message.ValueKind == JsonValueKind.String
                    ? message.GetString()
                    : "Yêu cầu chưa hoàn tất. Hãy kiểm tra trạng thái rồi thử lại.";
                var code = root.TryGetProperty("error", out var errorCode)
                           && errorCode.ValueKind == JsonValueKind.Object
                           && errorCode.TryGetProperty("code", out var value)
                           && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";
                throw new ConnectApiException(
                    code,
                    detail ?? "Yêu cầu chưa hoàn tất.",
                    response.StatusCode);
            }
            if (!root.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Object)
            {
                throw new HttpRequestException("Máy chủ thiếu kết quả yêu cầu.");
            }
            // Clone detaches the element from the document, which is disposed when the using block
            // ends; an element taken straight from a disposed document can no longer be read.
            return data.Clone();
        }
    }
}
