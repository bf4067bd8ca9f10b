namespace WellaRio.License;

/// <summary>What <see cref="LicenseManager.Check"/> is asked about.</summary>
public enum Feature
{
    /// <summary>Opening and viewing data; always allowed.</summary>
    ViewData,

    /// <summary>Saving the program's own local files; always allowed.</summary>
    SaveLocalData,

    /// <summary>Saving recovered data (exports); needs a licence.</summary>
    SaveRecoveredData,
}
