using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WellaRio.License;

/// <summary>
/// Talks to the licence server at the configured activation URL: each request is a JSON POST
/// <c>{"action": "activate" | "deactivate" | "validate", "product", "purchase_code", "machine_id"}</c>,
/// each answer a JSON object <c>{"success", "status", "license_key", "message"}</c>.
/// A server that cannot be reached gives a failed result, never an exception.
/// </summary>
public sealed class HttpsLicenseService : ILicenseService
{
    private readonly HttpClient _http;
    private readonly Uri? _url;

    public HttpsLicenseService(HttpClient http, string url)
    {
        _http = http;
        // An empty, relative or non-web address leaves _url null. Every call then returns a failed
        // result without sending anything.
        _url = Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u : null;
    }

    public bool IsConfigured => _url is not null;

    public async Task<OnlineActivationResult> ActivateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var (answer, problem) = await SendAsync("activate", purchaseCode, machineId, ct).ConfigureAwait(false);
        if (answer is null) return new OnlineActivationResult(false, null, problem!);
        // A blank key comes back as null even when Success is true.
        var key = string.IsNullOrWhiteSpace(answer.LicenseKey) ? null : answer.LicenseKey.Trim();
        // The server's message is used whenever one is sent; the defaults fill in only when it is
        // absent.
        var message = answer.Message ?? (answer.Success ? "The licence key was received." : "The licence server refused the activation.");
        return new OnlineActivationResult(answer.Success, key, message);
    }

    public async Task<bool> DeactivateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var (answer, _) = await SendAsync("deactivate", purchaseCode, machineId, ct).ConfigureAwait(false);
        // An unreachable server or any answer without success counts as not signed off.
        return answer is { Success: true };
    }

    public async Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct = default)
    {
        var (answer, _) = await SendAsync("validate", purchaseCode, machineId, ct).ConfigureAwait(false);
        if (answer is null) return OnlineCheck.Unreachable;
        // Status is matched without regard to case. "revoked" applies whatever Success says, and
        // "valid" also needs Success. Any other or missing status is Invalid.
        return answer.Status?.ToLowerInvariant() switch
        {
            "revoked" => OnlineCheck.Revoked,
            "valid" when answer.Success => OnlineCheck.Valid,
            _ => OnlineCheck.Invalid,
        };
    }

    /// <summary>Posts one request; returns the parsed answer, or null and the reason it failed.</summary>
    private async Task<(Answer? Answer, string? Problem)> SendAsync(string action, string purchaseCode, string machineId, CancellationToken ct)
    {
        if (_url is null) return (null, "No licence server address is set (Settings > Licence).");
        var request = new Request(action, LicenseKey.ProductCode, purchaseCode, machineId);
        try
        {
            // Sent with its length rather than chunked, so small servers read the whole body.
            using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(_url, content, ct).ConfigureAwait(false);
            // The body is read for any status code, so a JSON answer sent with an error status is
            // still used.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Answer? answer = null;
            // Malformed JSON and a JSON null both fall through to the no-usable-answer problem,
            // which carries the HTTP status.
            try { answer = JsonSerializer.Deserialize<Answer>(text); }
            catch (JsonException) { }
            if (answer is not null) return (answer, null);
            return (null, $"The licence server gave no usable answer (HTTP {(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            return (null, "The licence server could not be reached: " + ex.Message);
        }
    }

    private sealed record Request(
        [property: JsonPropertyName("action")] string Action,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("purchase_code")] string PurchaseCode,
        [property: JsonPropertyName("machine_id")] string MachineId);

    private sealed record Answer(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("license_key")] string? LicenseKey,
        [property: JsonPropertyName("message")] string? Message);
}
