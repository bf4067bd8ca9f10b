namespace WellaRio.Core;

/// <summary>
/// Per-product constants: product name, update feed, license API and activation URLs.
/// </summary>
public static class ProductIdentity
{
    /// <summary>
    /// These const strings are copied into every referencing assembly at compile time, so changing
    /// one means rebuilding those assemblies too.
    /// </summary>
    public const string Name = "AS DBF Recovery";
    public const string Code = "AS-DBF-RECOVERY";
    public const string Category = "Professional dBase / FoxPro Table Recovery Software";
    public const string Tagline = "Professional DBF Table Recovery Solution";
    public const string ReportTitle = "DBF Table Recovery Report";
    public const string Slug = "dbf-recovery";
    public const string LicenseApi = "dbf-license";
    /// <summary>
    /// This is the single-instance lock name, so it must stay distinct per product or one tool
    /// would block another from starting.
    /// </summary>
    public const string MutexName = "ASDbfRecovery.Running";
    public const string LicenseIdPrefix = "ASDBF";
    public const string WebKeyPrefix = "ASDB";
    public const string Subtitle = "dBase · FoxPro · Visual FoxPro tables (.DBF, .FPT, .DBT) · ransomware-damaged tables · deleted records";
    public const string UpdateUrl = "https://belromex.example/updates/as-dbf-recovery.json";
    public const string ActivationUrl = "https://belromex.example/api/dbf-license/activate/";
    public const string BuyUrl = "https://belromex.example/software/dbf-recovery/";

    /// <summary>True for builds that open Oracle / MySQL exports.</summary>
    public static readonly bool OpensOracle = false;
    /// <summary>True for builds that open dBase / DBF tables.</summary>
    public const bool IsDbf = true;
    /// <summary>
    /// Unlike the const IsDbf, a static readonly value is read at run time, so callers see a
    /// changed value without being recompiled.
    /// </summary>
    public static readonly bool OpensDbase = true;
}
