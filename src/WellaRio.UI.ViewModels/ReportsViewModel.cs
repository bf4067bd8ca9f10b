/*
 * Edits the customer data of the current workspace case and writes a case report for the active
 * session as HTML and PDF into a chosen output folder. The customer properties pass straight
 * through to the workspace's CaseInfo, so edits land in that object. Generate checks the output
 * folder against the session's source paths, builds one document from the session, the case and
 * that session's jobs, writes it to two files with a shared time-stamped base name and lists both
 * in Written. Workspace changes reach Refresh through the app's dispatcher, updating the database
 * name and GenerateCommand.
 */
using System.Collections.ObjectModel;
using WellaRio.Core.Safety;
using WellaRio.Reports;
using WellaRio.Services;

namespace WellaRio.UI.ViewModels;

/// <summary>
/// Berichte-Bereich: Kundenstamm, Ausgabeordner, PDF- und HTML-Ausgabe.
/// </summary>
public sealed class ReportsViewModel : ObservableObject
{
    private readonly AppServices _app;
    private string _outputFolder;
    private string _status = JobsReportsLicenseStrings.Empty;
    /// <summary>
    /// Read from the workspace on every access rather than held in a field.
    /// </summary>
    private CaseInfo Case => _app.Workspace.Case;

    public ReportsViewModel(AppServices app)
    {
        _app = app;
        // Starts from the settings; the shown code never writes a changed folder back to them.
        _outputFolder = app.Settings.General.OutputDirectory;
        BrowseCommand = new RelayCommand(() => Browse());
        // Enabled only while a session is open; Refresh re-evaluates this on workspace changes.
        GenerateCommand = new RelayCommand(() => Generate(), () => _app.Workspace.Current is not null);
        // The parameter must be a path string to an existing file; anything else is ignored.
        OpenCommand = new RelayCommand(p =>
        {
            if (p is string path && File.Exists(path))
            {
                _app.Ui.OpenDocument(path);
            }
        });

        // Refresh runs through the app's dispatcher rather than directly on the thread that raises
        // Changed.
        app.Workspace.Changed += () => _app.Dispatch.Invoke(Refresh);
    }

    public string Title => JobsReportsLicenseStrings.ReportsTitle;

    // ------------------------------------------------------------------ Kunde

    public string CustomerName
    {
        get => Case.CustomerName;
        set
        {
            // Null becomes an empty string, so this setter never stores null in the case.
            Case.CustomerName = value ?? string.Empty;
            OnPropertyChanged(nameof(CustomerName));
        }
    }

    public string Company
    {
        get => Case.Company;
        set
        {
            Case.Company = value ?? string.Empty;
            OnPropertyChanged(nameof(Company));
        }
    }

    public string CaseNumber
    {
        get => Case.CaseNumber;
        set
        {
            Case.CaseNumber = value ?? string.Empty;
            OnPropertyChanged(nameof(CaseNumber));
        }
    }

    public string Email
    {
        get => Case.Email;
        set
        {
            Case.Email = value ?? string.Empty;
            OnPropertyChanged(nameof(Email));
        }
    }

    public string Phone
    {
        get => Case.Phone;
        set
        {
            Case.Phone = value ?? string.Empty;
            OnPropertyChanged(nameof(Phone));
        }
    }

    public string Technician
    {
        get => Case.Technician;
        set
        {
            Case.Technician = value ?? string.Empty;
            OnPropertyChanged(nameof(Technician));
        }
    }

    public string Notes
    {
        get => Case.Notes;
        set
        {
            Case.Notes = value ?? string.Empty;
            OnPropertyChanged(nameof(Notes));
        }
    }

    // ------------------------------------------------------------- Ausgabe

    public string OutputFolder
    {
        get => _outputFolder;
        // Not validated here; Generate checks the folder before writing.
        set => Set(ref _outputFolder, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>Zur Anzeige: ohne aktive Datenbank ist ein Bericht nicht möglich.</summary>
    public string Database => _app.Workspace.Current?.Name ?? JobsReportsLicenseStrings.EmDash;

    /// <summary>Gerade geschriebene Berichte – zum Öffnen.</summary>
    public ObservableCollection<string> Written { get; } = new();

    public RelayCommand BrowseCommand { get; }
    public RelayCommand GenerateCommand { get; }
    public RelayCommand OpenCommand { get; }

    public void Refresh()
    {
        OnPropertyChanged(nameof(Database));
        GenerateCommand.Refresh();
    }

    private void Browse()
    {
        var folder = _app.Ui.PickFolder(JobsReportsLicenseStrings.ReportsChooseFolder, OutputFolder);
        if (folder is not null)
        {
            OutputFolder = folder;
        }
    }

    /// <summary>
    /// Schreibt PDF und HTML. Gibt den HTML-Pfad zurück,
    /// oder <c>null</c> bei Fehler.
    /// </summary>
    public string? Generate()
    {
        var session = _app.Workspace.Current;
        if (session is null)
        {
            return null;
        }

        // Any non-null result is a message: it becomes the status and nothing is written.
        var folderProblem = PathSafety.ValidateOutputFolder(OutputFolder, session.SourcePaths);
        if (folderProblem is not null)
        {
            Status = folderProblem;
            return null;
        }

        try
        {
            // Only jobs whose Source equals the session name go into the report.
            var document = ReportBuilder.CaseReport(
                session,
                Case,
                _app.Jobs.Jobs.Where(j => j.Source == session.Name).ToList());

            Directory.CreateDirectory(OutputFolder);
            // Prefix, sanitized session name (with a default name as fallback), separator and a
            // local time stamp to the second; both files share this base name.
            var baseName = $"{JobsReportsLicenseStrings.ReportFilePrefix}{PathSafety.SanitizeFileName(session.Name, JobsReportsLicenseStrings.ReportDefaultName)}{JobsReportsLicenseStrings.ReportFileSeparator}{DateTime.Now:yyyyMMdd_HHmmss}";
            var html = Path.Combine(OutputFolder, baseName + JobsReportsLicenseStrings.HtmlExtension);
            var pdf = Path.Combine(OutputFolder, baseName + JobsReportsLicenseStrings.PdfExtension);

            // HTML is written first, so a failing PDF leaves the HTML on disk but unlisted while
            // the status shows the error.
            HtmlReportWriter.Save(document, html);
            PdfReportWriter.Save(document, pdf);

            // Inserting the PDF first and then the HTML at index 0 puts the new HTML on top,
            // followed by its PDF, above older reports.
            Written.Insert(0, pdf);
            Written.Insert(0, html);
            Status = JobsReportsLicenseStrings.ReportWritten;
            return html;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status = JobsReportsLicenseStrings.ReportNotWrittenPrefix + ex.Message;
            return null;
        }
    }
}
