using WellaRio.Bridge;
using WellaRio.Oracle.Export;
using WellaRio.Reports;

namespace WellaRio.Services;

/// <summary>Everything one export run needs, built by the export options.</summary>
public sealed class ExportRequest
{
    public required DatabaseSession Session { get; init; }

    public required IReadOnlyList<ExportItem> Items { get; init; }

    public ExportFormat Format { get; init; }

    /// <summary>The run's own folder: the tables, the summary and the reports go here.</summary>
    public required string Folder { get; init; }

    /// <summary>The schema the output is written under; null keeps the source owner.</summary>
    public string? TargetOwner { get; init; }

    public CaseInfo? Case { get; init; }

    /// <summary>The target database of a direct load; null for file exports.</summary>
    public BridgeTarget? Bridge { get; init; }
}
