/*
 * Holds the Jobs, Reports and Licence page texts as public const strings. The two link constants
 * copy const values from other classes, which the compiler allows only for compile-time constants.
 * Many entries are prefix, middle or suffix pieces that go around a count, a name or a path.
 */
using WellaRio.Core;
using WellaRio.License;

namespace WellaRio.UI.ViewModels;

/// <summary>The words of the Jobs, Reports and Licence pages.</summary>
public static class JobsReportsLicenseStrings
{
    public const string Empty = "";
    public const string EmDash = "—";
    public const string Hyphen = "-";

    // ----- Jobs

    public const string JobsTitle = "Jobs";
    public const string JobsWarningsSuffix = " warnings";
    /// <summary>
    /// With JobsLogCutMiddle it frames a count and a path: "… " + 120 + the middle + a path says
    /// how many entries were cut and where the whole log is.
    /// </summary>
    public const string JobsLogCutPrefix = "… ";
    public const string JobsLogCutMiddle = " older entries are not shown; the full log is ";

    // ----- Reports

    public const string ReportsTitle = "Reports";
    public const string ReportsChooseFolder = "Choose the folder for the report";
    public const string ReportDefaultName = "database";
    /// <summary>
    /// The prefix and ReportFileSeparator both use a spaced hyphen, so "Case report - " +
    /// "database" + " - " + more + ".html" reads as one file name.
    /// </summary>
    public const string ReportFilePrefix = "Case report - ";
    public const string ReportFileSeparator = " - ";
    public const string HtmlExtension = ".html";
    public const string PdfExtension = ".pdf";
    public const string ReportWritten = "Report written.";
    public const string ReportNotWrittenPrefix = "The report was not written: ";

    // ----- Licence

    public const string PurchaseUrl = Branding.Urls.Purchase;
    public const string RenewUrl = LicenseManager.RenewUrl;
    public const string MachineIdCopied = "The machine ID was copied to the clipboard.";
    public const string EditionFull = "Full version";
    public const string EditionTrial = "Free (trial)";
    public const string EditionNone = "No edition";
    /// <summary>
    /// Both suffixes follow a day count: "Expired " + 3 + " days ago", and 30 + " days left".
    /// </summary>
    public const string LicenseExpiredPrefix = "Expired ";
    public const string LicenseDaysAgoSuffix = " days ago";
    public const string LicenseDaysLeftSuffix = " days left";
    public const string LicenseUsageTrial = "Free edition: open, view and check; saving recovered data needs a licence.";
    /// <summary>
    /// Wraps a count: "On up to " + 3 + " machines".
    /// </summary>
    public const string LicenseUsageMachinesPrefix = "On up to ";
    public const string LicenseUsageMachinesSuffix = " machines";
    public const string LicenseUsageNone = "No use licensed.";
    public const string LicenseOnlineHint = "Enter your purchase code to activate online, or paste a licence key.";
    public const string LicenseOfflineHint = "Online activation is not set up: paste the licence key you received.";
    public const string LicenseChecking = "Checking the purchase code…";
    public const string ActivationRefused = "Activation refused: ";
    /// <summary>
    /// Chains with LicenseFor and LicenseValidUntilPrefix: "Licence activated: " + a first value +
    /// " for " + a second + ", valid until " + a third.
    /// </summary>
    public const string LicenseActivated = "Licence activated: ";
    public const string LicenseFor = " for ";
    public const string LicenseValidUntilPrefix = ", valid until ";
    public const string LicenseRemoveTitle = "Remove licence";
    public const string LicenseRemoveConfirm = "Remove the licence key from this machine?";
    public const string LicenseRemoved = "The licence was removed and this machine signed off.";
    public const string LicenseRemovedLocallyOnly = "The licence was removed from this machine; the online sign-off did not go through.";
}
