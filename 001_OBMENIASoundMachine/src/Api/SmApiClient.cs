using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OBMENIA.SoundMachine.Api;

/// <summary>
/// The SoundMachine HTTP client: signs every request with <see cref="SmSigner"/> and reads the
/// answer into an <see cref="SmResult"/>. It never throws for a failed request: no answer at all
/// gives <see cref="SmResult.NetworkError"/>. Only the caller's own cancellation propagates.
/// </summary>
public sealed class SmApiClient : ISmApi
{
    // The header names are not in the tree (guess).
    internal const string AppIdHeader = "X-SM-AppId";
    internal const string TokenHeader = "X-SM-AccessToken";
    internal const string TimestampHeader = "X-SM-Timestamp";
    internal const string SignatureHeader = "X-SM-Signature";

    private readonly HttpClient _http;
    private readonly TimeProvider _time;

    public SmApiClient(HttpClient http, TimeProvider time)
    {
        _http = http;
        _time = time;
    }

    public async Task<SmResult> SendAsync(HttpMethod method, string path, string? body, SmCredentials credentials, CancellationToken cancellationToken)
    {
        long timestamp = _time.GetUtcNow().ToUnixTimeMilliseconds();
        string toSign = SmSigner.StringToSign(method.Method, path, body ?? string.Empty, timestamp, credentials.AppId, credentials.AccessToken);

        using var request = new HttpRequestMessage(method, path);
        request.Headers.TryAddWithoutValidation(AppIdHeader, credentials.AppId);
        request.Headers.TryAddWithoutValidation(TokenHeader, credentials.AccessToken);
        request.Headers.TryAddWithoutValidation(TimestampHeader, timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation(SignatureHeader, SmSigner.Sign(credentials.AppSecret, toSign));
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, new MediaTypeHeaderValue(SmSigner.ContentType));

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            string content = await response.Content.ReadAsStringAsync(cancellationToken);
            return Parse((int)response.StatusCode, content);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // DNS, refused connection, dropped connection or the client's timeout.
            return SmResult.NetworkError(ex.Message);
        }
    }

    /// <summary>The whole body is the result's Json; an object's error_code and message fill the error.</summary>
    internal static SmResult Parse(int status, string content)
    {
        JsonNode? json = null;
        try
        {
            json = string.IsNullOrWhiteSpace(content) ? null : JsonNode.Parse(content);
        }
        catch (JsonException)
        {
            // A body that is not JSON (a proxy's error page) carries no data; the status still counts.
        }

        var error = json as JsonObject;
        return new SmResult(status, json, SmParser.Text(error?["error_code"]), SmParser.Text(error?["message"]));
    }
}
