using WellaRio.UI.ViewModels;

namespace WellaRio.App;

/// <summary>
/// The pages the capture run navigates to. <see cref="ShellViewModel.Navigate"/> looks titles up
/// exactly, so each key is the page's navigation title.
/// </summary>
public static class PageKeys
{
    public const string OpenDatabase = Loc.Navigation.OpenDatabase;
    public const string Tables = Loc.Navigation.Tables;
    public const string SqlQuery = Loc.Navigation.SqlQuery;
    public const string LostData = Loc.Navigation.LostData;
    public const string Reports = Loc.Navigation.Reports;
    public const string Jobs = Loc.Navigation.Jobs;
}
