namespace WellaRio.License;

/// <summary>State of the installed licence, as <see cref="LicenseManager.Evaluate"/> reports it.</summary>
public enum LicenseState
{
    /// <summary>No key installed.</summary>
    Free,

    /// <summary>A valid key with more than <see cref="LicenseManager.ExpiringSoonDays"/> days left.</summary>
    Active,

    /// <summary>A valid key with <see cref="LicenseManager.ExpiringSoonDays"/> days or fewer left; still licensed.</summary>
    Expiring,

    /// <summary>A valid key past its expiry date.</summary>
    Expired,

    /// <summary>A forged, trial, undated key, or one issued for another machine.</summary>
    Invalid,
}
