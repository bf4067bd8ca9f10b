/*
 * Shows the current license as display strings and drives activation, online activation, removal
 * and helper commands. Every status property reads _app.LicenseStatus on each get, and when the
 * app raises LicenseChanged, change notifications go out for all of them. Manual and online
 * activation share Activate(string?): the online path fetches a key from the license service,
 * places it in KeyText and then takes the same route, which also remembers the purchase code.
 * Removal first deregisters the machine online when a purchase code is remembered, then deletes
 * the local key in every case.
 */
using WellaRio.Core.Logging;
using WellaRio.License;
using WellaRio.Services;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// Lizenz- und Aktivierungsansicht.
/// </summary>
public sealed class LicenseViewModel : ObservableObject
{
    private readonly AppServices _app;
    private string _keyText = JobsReportsLicenseStrings.Empty;
    private string _purchaseCode = JobsReportsLicenseStrings.Empty;
    private string _message = JobsReportsLicenseStrings.Empty;

    public LicenseViewModel(AppServices app)
    {
        _app = app;
        // Enabled only for non-blank KeyText; the KeyText setter re-evaluates it on each edit.
        ActivateCommand = new RelayCommand(() => Activate(), () => !string.IsNullOrWhiteSpace(KeyText));
        // Needs a configured license service and a non-blank purchase code; the PurchaseCode
        // setter re-evaluates it.
        OnlineCommand = new AsyncRelayCommand(ActivateOnlineAsync,
            () => OnlineAvailable && !string.IsNullOrWhiteSpace(PurchaseCode));
        RenewCommand = new RelayCommand(() => _app.Ui.OpenUrl(JobsReportsLicenseStrings.RenewUrl));
        BuyCommand = new RelayCommand(() => _app.Ui.OpenUrl(JobsReportsLicenseStrings.PurchaseUrl));
        CopyMachineIdCommand = new RelayCommand(() =>
        {
            _app.Ui.CopyText(LicenseStatus.MachineId);
            Message = JobsReportsLicenseStrings.MachineIdCopied;
        });
        // Removal is offered when licensed, expired or invalid; OnLicenseChanged re-evaluates this
        // after each status change.
        RemoveCommand = new AsyncRelayCommand(RemoveAsync,
            () => LicenseStatus.IsLicensed || LicenseStatus.State == LicenseState.Expired ||
                LicenseStatus.State == LicenseState.Invalid);
        _app.LicenseChanged += OnLicenseChanged;
    }

    /// <summary>
    /// Nothing is cached here; every status property reads whatever status object the app currently
    /// holds.
    /// </summary>
    private LicenseStatus LicenseStatus => _app.LicenseStatus;

    public string StateText => LicenseStatus.StateText;
    public string ProductName => LicenseStatus.ProductName;
    public string EditionText => LicenseStatus.Edition switch
    {
        Edition.Pro or Edition.Enterprise => JobsReportsLicenseStrings.EditionFull,
        Edition.Trial => JobsReportsLicenseStrings.EditionTrial,
        _ => JobsReportsLicenseStrings.EditionNone,
    };
    /// <summary>
    /// With holder A and company B this yields "A — B"; an empty company or one equal to the holder
    /// yields just A; no holder yields the hyphen.
    /// </summary>
    public string LicensedTo => LicenseStatus.LicensedTo is { } to
        ? LicenseStatus.Company is { Length: > 0 } c && c != to ? $"{to} — {c}" : to
        : JobsReportsLicenseStrings.Hyphen;
    public string Expires => LicenseStatus.Expires?.ToString("yyyy-MM-dd") ?? JobsReportsLicenseStrings.Hyphen;
    /// <summary>
    /// Negative values mean expired: -3 gives the expired prefix, 3 and the days-ago suffix; 0 or
    /// more gives the count with the days-left suffix; no value gives the hyphen.
    /// </summary>
    public string DaysLeft => LicenseStatus.DaysLeft is { } d
        ? d < 0 ? $"{JobsReportsLicenseStrings.LicenseExpiredPrefix}{-d}{JobsReportsLicenseStrings.LicenseDaysAgoSuffix}" : $"{d}{JobsReportsLicenseStrings.LicenseDaysLeftSuffix}"
        : JobsReportsLicenseStrings.Hyphen;
    public string MachineId => LicenseStatus.MachineId;
    public string LicenseId => LicenseStatus.LicenseId ?? JobsReportsLicenseStrings.Hyphen;

    /// <summary>Auslastung der Lizenz.</summary>
    public string Usage => LicenseStatus.Edition switch
    {
        Edition.Trial => JobsReportsLicenseStrings.LicenseUsageTrial,
        Edition.Pro or Edition.Enterprise => $"{JobsReportsLicenseStrings.LicenseUsageMachinesPrefix}{LicenseStatus.AllowedMachines}{JobsReportsLicenseStrings.LicenseUsageMachinesSuffix}",
        _ => JobsReportsLicenseStrings.LicenseUsageNone,
    };

    public string StatusMessage => LicenseStatus.Message;

    /// <summary>
    /// Any state other than Active counts, including Expired and Invalid.
    /// </summary>
    public bool NeedsAttention => LicenseStatus.State != LicenseState.Active;

    public bool OnlineAvailable => _app.LicenseService.IsConfigured;

    /// <summary>Hinweis am primären Eingabefeld, ob die Online-Aktivierung verfügbar ist.</summary>
    public string OnlineHint => OnlineAvailable
        ? JobsReportsLicenseStrings.LicenseOnlineHint
        : JobsReportsLicenseStrings.LicenseOfflineHint;
    public string KeyText
    {
        get => _keyText;
        set
        {
            if (Set(ref _keyText, value))
            {
                ActivateCommand.Refresh();
            }
        }
    }

    public string PurchaseCode
    {
        get => _purchaseCode;
        set
        {
            if (Set(ref _purchaseCode, value))
            {
                OnlineCommand.Refresh();
            }
        }
    }
    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }
    public RelayCommand ActivateCommand { get; }
    public AsyncRelayCommand OnlineCommand { get; }
    public RelayCommand RenewCommand { get; }
    public RelayCommand BuyCommand { get; }
    public RelayCommand CopyMachineIdCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }

    /// <summary>
    /// Manual activation passes null, so no purchase code is remembered.
    /// </summary>
    private void Activate() => Activate(null);

    /// <summary>Gemeinsamer Weg für manuelle und Online-Aktivierung; ein Kaufcode
    /// wird nach erfolgreicher Aktivierung gemerkt.</summary>
    private void Activate(string? purchaseCode)
    {
        // A null result means success; otherwise the error is shown and logged and KeyText stays
        // as entered so it can be corrected.
        var error = _app.License.Activate(KeyText);
        if (error is not null)
        {
            Message = error;
            _app.Log.Write(LogChannel.App, LogLevel.Warning, JobsReportsLicenseStrings.ActivationRefused + error);
            return;
        }

        // Clearing through the setter also disables ActivateCommand.
        KeyText = JobsReportsLicenseStrings.Empty;
        if (purchaseCode is not null)
        {
            _app.License.RememberPurchaseCode(purchaseCode);
        }

        // The message and log entry below read LicenseStatus after this call.
        _app.RefreshLicense();

        Message = $"{JobsReportsLicenseStrings.LicenseActivated}{LicenseStatus.ProductName}{JobsReportsLicenseStrings.LicenseFor}{LicenseStatus.LicensedTo}{JobsReportsLicenseStrings.LicenseValidUntilPrefix}{Expires}.";
        _app.Log.Write(LogChannel.App, LogLevel.Info,
            $"{JobsReportsLicenseStrings.LicenseActivated}{LicenseStatus.LicenseId}, {EditionText}{JobsReportsLicenseStrings.LicenseValidUntilPrefix}{Expires}.");
    }

    /// <summary>Online-Aktivierung: Kaufcode an den Online-Dienst,
    /// Lizenzschlüssel zurück – dann derselbe Weg wie das manuelle
    /// Einspielen.</summary>
    private async Task ActivateOnlineAsync()
    {
        Message = JobsReportsLicenseStrings.LicenseChecking;
        // Gives the service call 45 seconds; the token is disposed when the method ends.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // The same trimmed code is sent to the service and later remembered by Activate.
        var purchaseCode = PurchaseCode.Trim();
        var result = await _app.LicenseService.ActivateAsync(purchaseCode, LicenseStatus.MachineId,
            timeout.Token);
        // Success alone is not enough; without a returned key the service's message is shown.
        if (result.Success && result.LicenseKey is not null)
        {
            // The key goes through KeyText because Activate reads it from there.
            KeyText = result.LicenseKey;
            Activate(purchaseCode);
            // The code is cleared only when the status is licensed afterwards, so a refused key
            // leaves it in place for another try.
            if (LicenseStatus.IsLicensed)
            {
                PurchaseCode = JobsReportsLicenseStrings.Empty;
            }
        }
        else
        {
            Message = result.Message;
        }
    }

    /// <summary>Entfernt die Lizenz lokal; mit gemerktem Kaufcode wird das Gerät
    /// vorher beim Online-Dienst abgemeldet.</summary>
    private async Task RemoveAsync()
    {
        // Declining the confirmation leaves the license untouched.
        if (!_app.Ui.Confirm(JobsReportsLicenseStrings.LicenseRemoveTitle, JobsReportsLicenseStrings.LicenseRemoveConfirm))
        {
            return;
        }

        // Only a remembered purchase code triggers online deregistration; without one, removed
        // stays false.
        var purchaseCode = _app.License.PurchaseCode;
        var removed = false;
        if (purchaseCode is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            removed = await _app.LicenseService.DeactivateAsync(purchaseCode, LicenseStatus.MachineId,
                timeout.Token);
        }

        // The local key is removed whatever the online result was; the message tells whether
        // deregistration succeeded.
        _app.License.RemoveKey();
        _app.RefreshLicense();
        Message = removed ? JobsReportsLicenseStrings.LicenseRemoved : JobsReportsLicenseStrings.LicenseRemovedLocallyOnly;
    }

    private void OnLicenseChanged()
    {
        // Lists every property derived from the license status; a new status property has to be
        // added here to update after a license change.
        foreach (var name in new[]
        {
            nameof(StateText), nameof(ProductName), nameof(EditionText), nameof(LicensedTo),
            nameof(Expires), nameof(DaysLeft), nameof(MachineId), nameof(LicenseId),
            nameof(Usage), nameof(StatusMessage), nameof(NeedsAttention),
        })
        {
            OnPropertyChanged(name);
        }
        RemoveCommand.Refresh();
    }
}
