using WellaRio.Core;

namespace WellaRio.UI.ViewModels;

/// <summary>The About page: product, version and company, with the company's web page.</summary>
public sealed class AboutViewModel : ObservableObject
{
    private readonly AppServices _app;

    public AboutViewModel(AppServices app)
    {
        _app = app;
        OpenWebsiteCommand = new RelayCommand(() => _app.Ui.OpenUrl(Website));
        // The edition line follows the licence, so it is announced again when the licence changes.
        app.LicenseChanged += () => OnPropertyChanged(nameof(Edition));
    }

    public string Title => Loc.Navigation.About;
    public string Product => Loc.Product.Name;
    public string Tagline => Loc.Product.Tagline;
    public string Version => Branding.Version;
    public string Edition => _app.LicenseStatus.ProductName;
    public string Company => Loc.Company.Name;
    public string Website => Branding.Urls.Company;

    public RelayCommand OpenWebsiteCommand { get; }
}
