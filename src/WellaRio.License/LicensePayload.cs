using System.Text.Json.Serialization;

namespace WellaRio.License;

/// <summary>The signed contents of a licence key (version 1).</summary>
public sealed record LicensePayload
{
    /// <summary>Payload format version.</summary>
    [JsonPropertyName("v")] public int Version { get; init; } = 1;

    /// <summary>Unique licence id.</summary>
    [JsonPropertyName("id")] public string LicenseId { get; init; } = "";

    /// <summary>Product code — must equal <see cref="LicenseKey.ProductCode"/>.</summary>
    [JsonPropertyName("product")] public string Product { get; init; } = LicenseKey.ProductCode;

    /// <summary>Edition text ("Pro" / "Enterprise"); see <see cref="EditionValue"/>.</summary>
    [JsonPropertyName("edition")] public string Edition { get; init; } = WellaRio.License.Edition.Pro.ToString();

    /// <summary>Licensed user.</summary>
    [JsonPropertyName("name")] public string Name { get; init; } = "";

    /// <summary>Company / organisation (optional).</summary>
    [JsonPropertyName("company")] public string Company { get; init; } = "";

    /// <summary>Licensed user's e-mail (optional).</summary>
    [JsonPropertyName("email")] public string Email { get; init; } = "";

    /// <summary>Issue date, "yyyy-MM-dd".</summary>
    [JsonPropertyName("issued")] public string Issued { get; init; } = "";

    /// <summary>Expiry date, "yyyy-MM-dd".</summary>
    [JsonPropertyName("expires")] public string Expires { get; init; } = "";

    /// <summary>Licensed machine IDs.</summary>
    [JsonPropertyName("machines")] public string[] Machines { get; init; } = [];

    /// <summary>Parsed edition.</summary>
    [JsonIgnore]
    public WellaRio.License.Edition EditionValue => Edition.ToUpperInvariant() switch
    {
        "ENTERPRISE" => WellaRio.License.Edition.Enterprise,
        "PRO" => WellaRio.License.Edition.Pro,
        _ => WellaRio.License.Edition.Trial
    };

    /// <summary>Parsed expiry date, or <c>null</c> when it is missing or invalid.</summary>
    [JsonIgnore]
    public DateOnly? ExpiryDate => DateOnly.TryParseExact(Expires, "yyyy-MM-dd", out var d) ? d : null;
}
