using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static WellaRio.Core.Branding;
using WellaRio.License;
using WellaRio.Core.Logging;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// The application shell: navigation sidebar + active module page.
/// Pages are created lazily on first navigation. Product identity comes
/// from Core.Branding, never from literals.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly Dictionary<NavItem, object> _pages = new();
    private NavItem _selected;
    private object _currentPage;
    private readonly RelayCommand _openLicenseCommand;

    public ShellViewModel(AppServices app)
    {
        App = app;

        Items = new[]
        {
            new NavItem(Loc.Navigation.Dashboard, Loc.NavIcons.Dashboard, () => new DashboardViewModel(app) { Navigate = Navigate }),
            new NavItem(Loc.Navigation.OpenDatabase, Loc.NavIcons.OpenDatabase, () => new OpenDatabaseViewModel(app) { Navigate = Navigate }),
            new NavItem(Loc.Navigation.Tables, Loc.NavIcons.Tables, () => new TablesViewModel(app) { Navigate = Navigate }),
            new NavItem(Loc.Navigation.SqlQuery, Loc.NavIcons.SqlQuery, () => new SqlQueryViewModel(app)),
            new NavItem(Loc.Navigation.LostData, Loc.NavIcons.LostData, () => new LostDataViewModel(app) { Navigate = Navigate }),
            new NavItem(Loc.Navigation.Damage, Loc.NavIcons.Damage, () => new DamageViewModel(app)),
            new NavItem(Loc.Navigation.Jobs, Loc.NavIcons.Jobs, () => new JobsViewModel(app)),
            new NavItem(Loc.Navigation.Reports, Loc.NavIcons.Reports, () => new ReportsViewModel(app)),
            new NavItem(Loc.Navigation.Settings, Loc.NavIcons.Settings, () => new SettingsViewModel(app)),
            new NavItem(Loc.Navigation.About, Loc.NavIcons.About, () => new AboutViewModel(app)),
        };

        // The first item is the initial page. PageFor runs here directly because the SelectedItem
        // setter would see no change.
        _selected = Items[0];
        _currentPage = PageFor(_selected);

        _openLicenseCommand = new RelayCommand(OpenLicense);

        // These properties all read App.LicenseStatus, and none has a backing field that would
        // raise its own change notification. A licence change therefore has to announce each one
        // here, or bound views keep showing stale text.
        app.LicenseChanged += () =>
        {
            OnPropertyChanged(nameof(EditionText));
            OnPropertyChanged(nameof(Banner));
            OnPropertyChanged(nameof(HasBanner));
            OnPropertyChanged(nameof(BannerIsWarning));
            OnPropertyChanged(nameof(WindowTitle));
        };
    }

    /// <summary>Command bound to the banner's "Enter license" action.</summary>
    public RelayCommand OpenLicenseCommand => _openLicenseCommand;

    /// <summary>Opens the application Settings page on its Licence tab. The
    /// license banner's call to action uses this so the user can enter their
    /// key without hunting through the navigation.</summary>
    public void OpenLicense()
    {
        Navigate(Loc.Navigation.Settings);
        // The check guards against Navigate leaving some other page current. 4 is the Licence tab
        // index, so it must match the tab order in the Settings view.
        if (CurrentPage is SettingsViewModel settings)
        {
            settings.SelectedTab = 4; // Licence tab
        }
    }

    /// <summary>Text of the banner above the content area. Empty when the
    /// application is properly licensed, so the banner disappears.</summary>
    public string Banner
    {
        get
        {
            var status = App.LicenseStatus;
            // The banner is empty only in the Licensed state, so HasBanner is false exactly then.
            // Demo still shows a message, but BannerIsWarning treats it as non-warning.
            return status.State == LicenseState.Active ? Loc.Text.Empty : status.Message;
        }
    }

    public bool HasBanner => Banner.Length > 0;

    private string _updateNotice = Loc.Text.Empty;
    /// <summary>An unobtrusive line above the content area when a newer version
    /// is on offer. This only informs. Empty otherwise.</summary>
    public string UpdateNotice { get => _updateNotice; private set { if (Set(ref _updateNotice, value)) OnPropertyChanged(nameof(HasUpdateNotice)); } }
    public bool HasUpdateNotice => UpdateNotice.Length > 0;

    private RelayCommand? _openUpdatesCommand;
    public RelayCommand OpenUpdatesCommand => _openUpdatesCommand ??= new(OpenUpdates);

    /// <summary>Called at startup. Quietly asks the update host whether a newer
    /// version exists and, only when there is, shows the notice. A reported
    /// problem is only logged.</summary>
    public async Task CheckForUpdatesInBackgroundAsync(CancellationToken ct = default)
    {
        // Nothing is requested when automatic checks are off or no update URL is configured.
        if (!App.Settings.Updates.AutomaticallyCheck || string.IsNullOrWhiteSpace(App.Settings.Updates.UpdateUrl)) return;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(30));
        // The linked source ends the check after 30 seconds or when the caller cancels, whichever
        // comes first. With ConfigureAwait(false) the rest may run off the UI thread, which is why
        // the notice is set through App.Dispatch.
        var result = await App.UpdateServiceFactory(App.Settings.Updates.UpdateUrl).CheckAsync(linked.Token).ConfigureAwait(false);
        // The notice needs both the flag and a Latest value, since its text reads the version from
        // Latest.
        if (result.UpdateAvailable && result.Latest != null)
        {
            var latestVersion = result.Latest;
            var installedVersion = result.InstalledVersion;
            App.Log.Info(LogChannel.Updates, $"An update is available: {latestVersion.LatestVersion} (installed {installedVersion}).");
            App.Dispatch(() => UpdateNotice = $"{Loc.Product.Name} {latestVersion.LatestVersion} is available (you have {installedVersion}). Updating is free; your current version keeps working.");
        }
        else if (result.Problem != null)
        {
            // A failed check is logged only at Debug level and leaves the notice empty.
            App.Log.Write(LogChannel.Updates, WellaRio.Core.Logging.LogLevel.Debug, $"Update check did not complete: {result.Problem}");
        }
    }

    public bool BannerIsWarning
    {
        get
        {
            var state = App.LicenseStatus.State;
            // Every state other than Licensed and Demo is styled as a warning.
            return state is not (LicenseState.Active or LicenseState.Free);
        }
    }

    private RelayCommand? _buyCommand;
    public RelayCommand BuyCommand => _buyCommand ??= new(() => App.Ui.OpenUrl(WellaRio.Core.Branding.Urls.Purchase));

    /// <summary>Shared service container injected into every page.</summary>
    public AppServices App { get; }

    public IReadOnlyList<NavItem> Items { get; }

    public NavItem SelectedItem
    {
        get => _selected;
        set
        {
            // A null selection is ignored, and re-selecting the current item does not rebuild or
            // refresh its page because Set returns false.
            if (value is null || !Set(ref _selected, value)) return;
            CurrentPage = PageFor(value);
        }
    }

    public object CurrentPage { get => _currentPage; private set => Set(ref _currentPage, value); }

    /// <summary>Product name, version and company name as the window title.</summary>
    public string WindowTitle => $"{App.LicenseStatus.ProductName} — {WellaRio.Core.Branding.Version} — {Loc.Company.Name}";

    public string Product => Loc.Product.Name;
    public string Tagline => Loc.Product.Tagline;

    /// <summary>
    /// Any edition other than Pro or Standard is shown as Free.
    /// </summary>
    public string EditionText => App.LicenseStatus.Edition switch
    {
        Edition.Pro => Loc.Edition.Pro,
        Edition.Enterprise => Loc.Edition.Standard,
        _ => Loc.Edition.Free,
    };

    /// <summary>"Recovery for Oracle" line in the sidebar.</summary>
    public string ProductSubtitle => Loc.Product.ModuleName;

    public string Company => Loc.Company.Name;
    public string RecoveryBrand => Loc.Recovery.Brand;
    public string Footer => Loc.Footer.Text;

    public string CompanyWebsite => Urls.Company;
    public string RecoveryWebsite => Urls.Recovery;

    /// <summary>Navigates to the page with the given title (used by other pages).</summary>
    public void Navigate(string title)
        => SelectedItem = Items.First(i => i.Title == title);

    private object PageFor(NavItem item)
    {
        if (!_pages.TryGetValue(item, out var page))
        {
            // Cached per NavItem, so each page is created at most once and keeps its state across
            // navigation; the instance is stored before the refresh calls below run.
            _pages[item] = page = item.CreatePage();
        }
        // Runs on every navigation to the Dashboard, not just on creation, so its checks reflect
        // the current state each time it is shown.
        if (page is DashboardViewModel dash)
        {
            dash.RunChecks();
        }
        // The reports list is refreshed on every visit, including when CreateAllPages pre-creates
        // it.
        if (page is ReportsViewModel reports)
        {
            reports.Refresh();
        }
        return page;
    }

    /// <summary>Pre-create every page so the first selection is instant and
    /// long-running work (e.g. Reports refresh) overlaps shell start-up.</summary>
    public void CreateAllPages()
    {
        foreach (var item in Items) PageFor(item);
    }

    private void OpenUpdates()
    {
        Navigate(Loc.Navigation.Settings);
        // 5 must match the Updates tab index in the Settings view.
        if (CurrentPage is SettingsViewModel settings) settings.SelectedTab = 5; // Updates tab
    }
}
