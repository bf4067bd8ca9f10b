namespace WellaRio.License;

/// <summary>
/// Outcome of an activation: whether it succeeded, the license key if any, and a message.
/// </summary>
public sealed record OnlineActivationResult(bool Success, string? LicenseKey, string Message);
