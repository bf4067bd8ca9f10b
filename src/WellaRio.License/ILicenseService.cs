namespace WellaRio.License;

/// <summary>The online licence service: activation, sign-off and validation by purchase code.</summary>
public interface ILicenseService
{
    /// <summary>True when a usable service address is set.</summary>
    bool IsConfigured { get; }

    /// <summary>Exchanges a purchase code for a licence key bound to the machine.</summary>
    Task<OnlineActivationResult> ActivateAsync(string purchaseCode, string machineId, CancellationToken ct = default);

    /// <summary>Signs the machine off the purchase code; true when the server confirmed it.</summary>
    Task<bool> DeactivateAsync(string purchaseCode, string machineId, CancellationToken ct = default);

    /// <summary>Asks whether the purchase code is still valid for the machine.</summary>
    Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId, CancellationToken ct = default);
}
