/*
 * Client for a sync server's HTTP API. Each public method names a relative path and an optional
 * JSON body and hands them to the one private SendAsync, which sends the request, parses the reply
 * as a JSON object and returns it. Any non-success status becomes a TasklyApiException carrying
 * the status and the server's "error" text. The two pairing calls send no token; the device and
 * snapshot calls send the caller's token.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Taskly.Windows;

/// <summary>
/// Keeps the HTTP status next to the message so a caller can tell statuses apart; since it derives
/// from InvalidOperationException, handlers for that type catch it too.
/// </summary>
internal sealed class TasklyApiException(HttpStatusCode statusCode, string message) : InvalidOperationException(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

internal sealed class TasklyApiClient
{
    /// <summary>
    /// The base address is given exactly one trailing slash and request paths lose their leading
    /// slash, so a path is added to the base path rather than replacing it: a base of ".../api"
    /// becomes ".../api/", and "v1/devices" resolves to ".../api/v1/devices".
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(AppConfig.SyncBaseUrl.TrimEnd('/') + "/", UriKind.Absolute),
        Timeout = TimeSpan.FromSeconds(20)
    };

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // The same token also goes out in this custom header, next to the bearer Authorization
            // header.
            request.Headers.TryAddWithoutValidation("X-Taskly-Device-Token", token);
        }
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body becomes an empty object. A non-empty body that is not a JSON object throws
        // here, before the status check, so this happens on error responses too.
        var json = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
        if (!response.IsSuccessStatusCode)
            throw new TasklyApiException(response.StatusCode, json["error"]?.GetValue<string>() ?? $"HTTP {(int)response.StatusCode}");
        return json;
    }

    public Task<JsonObject> StartPairingAsync(string name, string publicKey) => SendAsync(HttpMethod.Post, "v1/pairings", new JsonObject
    {
        ["clientName"] = name,
        ["clientPlatform"] = "windows",
        ["publicKey"] = publicKey
    });
    public Task<JsonObject> PollPairingAsync(string id) => SendAsync(HttpMethod.Get, "v1/pairings/" + id);
    public Task<JsonObject> GetDevicesAsync(string token) => SendAsync(HttpMethod.Get, "v1/devices", token: token);
    public Task<JsonObject> RevokeDeviceAsync(string token, string deviceId) => SendAsync(HttpMethod.Delete, "v1/devices/" + deviceId, token: token);
    public Task<JsonObject> GetSnapshotAsync(string token) => SendAsync(HttpMethod.Get, "v1/snapshot", token: token);
    public Task<JsonObject> PutSnapshotAsync(string token, string payload, long baseRevision) => SendAsync(HttpMethod.Put, "v1/snapshot", new JsonObject
    {
        ["payload"] = payload,
        ["baseRevision"] = baseRevision
    }, token);
}
