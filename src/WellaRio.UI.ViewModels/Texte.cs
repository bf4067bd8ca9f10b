using WellaRio.Core;
using WellaRio.License;

namespace WellaRio.UI.ViewModels;

/// <summary>The words of the Jobs, Reports and Licence pages.</summary>
public static class Texte
{
    public const string Leer = "";
    public const string ErstellTextLeer = "";
    public const string LeerGeviertstrich = "—";
    public const string Bindestrich = "-";

    // ----- Jobs

    public const string Aufträge = "Jobs";
    public const string AufträgeWarnungenZusatz = " warnings";
    public const string AufträgeÄltereEinträgeAbgeschnittenPräfix = "… ";
    public const string AufträgeÄltereEinträgeAbgeschnittenMitte = " older entries are not shown; the full log is ";

    // ----- Reports

    public const string ReporteTitel = "Reports";
    public const string OrdnerEineBerichtsausgabeWählen = "Choose the folder for the report";
    public const string Datenbank = "database";
    public const string ErstellBerichtsdateiPräfix = "Case report - ";
    public const string ErstellStammVersion = " - ";
    public const string ErstellHtmlErweiterung = ".html";
    public const string ErstellPdfErweiterung = ".pdf";
    public const string ErstellBerichtErstellt = "Report written.";
    public const string ErstellBerichtNichtAngelegtPräfix = "The report was not written: ";

    // ----- Licence

    public const string CreditsProkaufenUrl = Branding.Urls.Purchase;
    public const string CreditsVerlängernUrl = LicenseManager.RenewUrl;
    public const string KennungKopiert = "The machine ID was copied to the clipboard.";
    public const string Vollversion = "Full version";
    public const string Testversion = "Free (trial)";
    public const string KeineEdition = "No edition";
    public const string LizenzAbgelaufenVor = "Expired ";
    public const string ZeitatomOhneSekundenGeviertstrich = " days ago";
    public const string ZeitatomOhneSekundenTageverbleibend = " days left";
    public const string LizenzSchutzzeitraum = "Free edition: open, view and check; saving recovered data needs a licence.";
    public const string LizenzBisZuMaschinenBegrenztPräfix = "On up to ";
    public const string LizenzBegünstigungUnklarSuffix = " machines";
    public const string LizenzKeineNutzungFreigefahren = "No use licensed.";
    public const string LizenzTooltipVollversionNummerOnlinePrüfen = "Enter your purchase code to activate online, or paste a licence key.";
    public const string LizenzOfflinePrüfungSratenicht = "Online activation is not set up: paste the licence key you received.";
    public const string LizenzWirdGeprüft = "Checking the purchase code…";
    public const string AktivierungAbgelehnt = "Activation refused: ";
    public const string LizenzAktiviert = "Licence activated: ";
    public const string LizenzFür = " for ";
    public const string LizenzGiltBisPräfix = ", valid until ";
    public const string LizenzLizenzEntfernen = "Remove licence";
    public const string LizenzzenEntfernen = "Remove the licence key from this machine?";
    public const string LizenzLizenzEntfernt = "The licence was removed and this machine signed off.";
    public const string LizenzOnlineDasNachdemLokalEntfernt = "The licence was removed from this machine; the online sign-off did not go through.";
}
