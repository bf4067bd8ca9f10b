using System.Net.Http;
using System.Text.Json;

namespace WellaRio.Updates;

/// <summary>Asks the update host whether a newer version is on offer.</summary>
public interface IUpdateService
{
    /// <summary>Never throws for a failed check: the failure comes back as <see cref="UpdateCheckResult.Problem"/>.</summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken ct);
}

/// <summary>The newest version the feed offers.</summary>
public sealed record UpdateInfo(string LatestVersion, string? ReleaseNotes);

/// <summary>The answer of one check: <see cref="Latest"/> is null when the feed could not be read.</summary>
public sealed record UpdateCheckResult(bool UpdateAvailable, UpdateInfo? Latest, string InstalledVersion, string? Problem);

/// <summary>
/// Reads a JSON feed over HTTP(S): <c>{ "latestVersion": "1.2.0", "releaseNotes": "…" }</c>.
/// </summary>
public sealed class HttpsUpdateService : IUpdateService
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _url;
    private readonly string _installedVersion;

    public HttpsUpdateService(HttpClient http, string url, string installedVersion)
    {
        _http = http;
        _url = url;
        _installedVersion = installedVersion;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
    {
        UpdateInfo? latest;
        try
        {
            if (!Uri.TryCreate(_url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return Failed($"The update address \"{_url}\" is not a web address.");
            using var response = await _http.GetAsync(uri, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Failed($"The update host answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            latest = JsonSerializer.Deserialize<UpdateInfo>(body, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            return Failed(ex is OperationCanceledException
                ? "The update host did not answer in time."
                : $"The update check failed: {ex.Message}");
        }

        if (latest is null || !Version.TryParse(latest.LatestVersion, out var offered))
            return Failed("The update feed names no version.");
        var newer = Version.TryParse(_installedVersion, out var installed) && offered > installed;
        return new UpdateCheckResult(newer, latest, _installedVersion, null);
    }

    private UpdateCheckResult Failed(string problem) => new(false, null, _installedVersion, problem);
}
