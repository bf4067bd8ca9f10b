using WellaRio.Core;

namespace WellaRio.UI.ViewModels;

/// <summary>The shell's own words: page titles, glyphs, product, company and edition lines.</summary>
public static class Loc
{
    /// <summary>
    /// The page titles of the navigation rail. <see cref="ShellViewModel.Navigate"/> looks a page up
    /// by its exact title, so every navigation key is one of these constants.
    /// </summary>
    public static class Navigation
    {
        public const string Dashboard = "Dashboard";
        public const string OpenDatabase = "Open database";
        public const string Tables = "Tables";
        public const string SqlQuery = "SQL query";
        public const string LostData = "Lost data";
        public const string Damage = "Damage";
        public const string Jobs = "Jobs";
        public const string Reports = "Reports";
        public const string Settings = "Settings";
        public const string About = "About";
    }

    /// <summary>The navigation glyphs (Segoe MDL2 Assets code points).</summary>
    public static class NavIcons
    {
        public const string Dashboard = "\uE80F";
        public const string OpenDatabase = "\uE8E5";
        public const string Tables = "\uE80A";
        public const string SqlQuery = "\uE943";
        public const string LostData = "\uE721";
        public const string Damage = "\uE7BA";
        public const string Jobs = "\uE9D5";
        public const string Reports = "\uE9F9";
        public const string Settings = "\uE713";
        public const string About = "\uE946";
    }

    public static class Product
    {
        public const string Name = Branding.ProductName;
        public const string Tagline = "Reads Oracle data files and dumps without a server";
        public const string ModuleName = "Recovery for Oracle";
    }

    public static class Company
    {
        public const string Name = "WellaRio Software";
    }

    public static class Recovery
    {
        public const string Brand = "WellaRio Recovery Service";
    }

    public static class Footer
    {
        public const string Text = "Your files are only read, never changed; nothing leaves this PC.";
    }

    public static class Edition
    {
        public const string Free = "Free";
        public const string Standard = "Standard";
        public const string Pro = "Pro";
    }

    public static class Text
    {
        public const string Empty = "";
    }
}

/// <summary>Page names other pages navigate to.</summary>
public static class ViewNames
{
    /// <summary>The page that opens a database.</summary>
    public const string Database = Loc.Navigation.OpenDatabase;
}
