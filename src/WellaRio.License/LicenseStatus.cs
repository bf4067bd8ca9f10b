namespace WellaRio.License;

/// <summary>The studio's current licensing situation.</summary>
public sealed record LicenseStatus(
    LicenseState State,
    Edition Edition,
    string? LicensedTo,
    string? Company,
    DateOnly? Expires,
    int? DaysLeft,
    string? MachineId,
    string? LicenseId,
    bool CommercialUse,
    int AllowedMachines,
    string Message)
{
    /// <summary>Friendly product name per edition.</summary>
    public string ProductName => Edition switch
    {
        Edition.Pro => "Oracle Schema Studio Pro",
        Edition.Enterprise => "Oracle Schema Studio Enterprise",
        _ => "Oracle Schema Studio (Free)"
    };

    /// <summary>Short headline state text.</summary>
    public string StateText => State switch
    {
        LicenseState.Active => "Licensed",
        LicenseState.Expiring => "Licence expiring soon",
        LicenseState.Expired => "Licence expired",
        LicenseState.Free => "Free edition",
        _ => "Licence problem"
    };

    /// <summary>True when a paid licence is in effect.</summary>
    public bool IsLicensed => State is LicenseState.Active or LicenseState.Expiring;
}
