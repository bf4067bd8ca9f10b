/*
 * Builds and holds the services that view models share, and gates licensed features and file
 * sizes. The constructor evaluates the license once and copies its product name into
 * ReportContext. It also routes JobQueue change events through Dispatch, so JobChanged subscribers
 * run wherever Dispatch runs actions. RefreshLicense re-evaluates the license and raises
 * LicenseChanged; RevalidateLicenseAsync calls it through Dispatch after removing a revoked key.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WellaRio.Configuration;
using WellaRio.Core.Errors;
using WellaRio.Core.Logging;
using WellaRio.License;
using WellaRio.Logging;
using WellaRio.Reports;
using WellaRio.Services;
using WellaRio.Updates;

namespace WellaRio.UI.ViewModels;

/// <summary>The shared services every view model works with.</summary>
public sealed class AppServices
{
    public AppServices(
        AppPaths paths,
        SettingsStore store,
        AppSettings settings,
        FileLogManager log,
        IUiServices ui,
        Func<string, IUpdateService> updateServiceFactory,
        Action<Action>? dispatch = null,
        LicenseManager? license = null,
        Func<string, ILicenseService>? licenseServiceFactory = null)
    {
        // License has to be assigned before the evaluation below. The default manager keeps its
        // store in the license folder from the app paths.
        License = license ?? new LicenseManager(new LicenseStore(paths.LicenseFolder), null, null, null);
        LicenseServiceFactory = licenseServiceFactory
            ?? (url => new HttpsLicenseService(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, url));
        // The status is computed only here and in RefreshLicense, so later license changes stay
        // invisible until RefreshLicense is called.
        LicenseStatus = License.Evaluate();
        ReportContext.LicenseEdition = LicenseStatus.ProductName;
        Paths = paths;
        Store = store;
        Settings = settings;
        Log = log;
        Ui = ui;
        UpdateServiceFactory = updateServiceFactory;
        // Without a dispatcher, actions run inline on the calling thread.
        Dispatch = dispatch ?? (action => action());
        Workspace = new WorkspaceState();
        // The directory is passed as a lambda over the settable Settings property, so each call
        // reads whichever settings object is current at that moment.
        Jobs = new JobQueue(log, () => Settings.Recovery.WorkspaceDirectory);
        Jobs.JobChanged += job => Dispatch(() => JobChanged?.Invoke(job));
    }

    /// <summary>Runs an action on the UI thread.</summary>
    public Action<Action> Dispatch { get; }

    public JobQueue Jobs { get; }

    /// <summary>Raised on the UI thread whenever a job changes.</summary>
    public event Action<Job>? JobChanged;

    /// <summary>
    /// A workspace directory of D:\work gives D:\work\scan-cache.
    /// </summary>
    public string ScanCacheFolder => System.IO.Path.Combine(Settings.Recovery.WorkspaceDirectory, "scan-cache");

    public AppPaths Paths { get; }

    public SettingsStore Store { get; }

    public AppSettings Settings { get; set; }

    public FileLogManager Log { get; }

    public IUiServices Ui { get; }

    public Func<string, IUpdateService> UpdateServiceFactory { get; }

    public WorkspaceState Workspace { get; }

    public LicenseManager License { get; }

    public Func<string, ILicenseService> LicenseServiceFactory { get; }

    /// <summary>
    /// Each read calls the factory again with the current activation URL. The default factory
    /// creates a new HttpClient for every call.
    /// </summary>
    public ILicenseService LicenseService => LicenseServiceFactory(Settings.License.ActivationUrl);

    public LicenseStatus LicenseStatus { get; private set; }

    public event Action? LicenseChanged;

    public void RefreshLicense()
    {
        LicenseStatus = License.Evaluate();
        ReportContext.LicenseEdition = LicenseStatus.ProductName;
        LicenseChanged?.Invoke();
    }

    /// <summary>
    /// Checks the installed key online; when it has been revoked, removes it and returns
    /// the message to show, otherwise null.
    /// </summary>
    public async Task<string?> RevalidateLicenseAsync(CancellationToken ct = default)
    {
        // Unlicensed installs, and licensed ones without a purchase code, skip the online check
        // entirely.
        if (!LicenseStatus.IsLicensed || License.PurchaseCode is not { } purchaseCode)
            return null;

        var check = await LicenseService.ValidateAsync(purchaseCode, License.MachineId, ct).ConfigureAwait(false);
        // Any result other than Revoked keeps the key and returns null.
        if (check != OnlineCheck.Revoked)
            return null;

        License.RemoveKey();
        var message = "The license key has been revoked and was removed from this machine.";
        Log.Write(LogChannel.App, LogLevel.Warning, message, null);
        // After ConfigureAwait(false) this code may be on a pool thread, so the refresh, and with
        // it LicenseChanged, goes through Dispatch.
        Dispatch(RefreshLicense);
        return message;
    }

    public bool Require(Feature feature)
    {
        var (allowed, reason) = License.Check(feature);
        if (allowed)
            return true;

        Log.Write(LogChannel.App, LogLevel.Info, $"Feature {feature} blocked: {reason}", null);
        Ui.ShowInfo("License required",
            reason + Environment.NewLine + Environment.NewLine + "Activate a license to use this feature.");
        return false;
    }

    public bool RequireSize(long bytes)
    {
        var (allowed, reason) = License.CheckSize(bytes);
        if (allowed)
            return true;

        // N0 inserts group separators, so 1234567 bytes prints as 1,234,567 in English cultures.
        Log.Write(LogChannel.App, LogLevel.Info, $"Size limit reached for {bytes:N0} bytes: {reason}", null);
        Ui.ShowInfo("Size limit",
            reason + Environment.NewLine + Environment.NewLine + "This file is larger than the current license allows."
            + Environment.NewLine + "Activate a license to work with larger files.");
        return false;
    }

    public void Report(UserFacingError error)
    {
        // Technical details are logged on a new line only when present. The UI receives the whole
        // error.
        Log.Write(LogChannel.App, LogLevel.Error,
            error.Message + (error.TechnicalDetails == null ? string.Empty : Environment.NewLine + error.TechnicalDetails), null);
        Ui.ShowError(error);
    }
}
