/*
 * Builds two printable report documents from an open database session. The damage report totals
 * block conditions across all files and lists each corrupt run. The case report combines the table
 * count, per-schema sizes and finished jobs. Both ask the session for its file conditions, add a
 * summary paragraph and then ExportService's source section. Each later table section is added
 * only when it has something to show.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WellaRio.Core.Jobs;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Storage;
using WellaRio.Reports;
using WellaRio.Utilities;

namespace WellaRio.Services;

public static class ReportBuilder
{
    /// <summary>
    /// Scales by 100 and formats with the invariant culture, so the decimal mark does not depend on
    /// the machine's locale; 0.0123 becomes "1.2%".
    /// </summary>
    static string Pct(double v) => (v * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Any state not listed here falls back to the enum's own name.
    /// </summary>
    static string Name(BlockState s) => s switch
    {
        BlockState.Good => "Good",
        BlockState.ChecksumMismatch => "Corrupt",
        BlockState.NotOracle => "Missing",
        BlockState.Empty => "Not dumped",
        _ => s.ToString()
    };

    public static ReportDocument DamageReport(DatabaseSession session, CaseInfo? caseInfo)
    {
        var doc = new ReportDocument { Title = "WellaRio Recovery Report", Case = caseInfo };
        var files = session.FileConditions();
        long blocks = files.Sum(f => f.Blocks);
        long damaged = files.Sum(f => f.Damaged);
        long recoverable = files.Sum(f => f.Good);
        // Lost bytes count only damaged blocks, each at its own file's block size, so files with
        // different block sizes add up correctly; 3 damaged blocks of 8192 bytes give 24,576
        // bytes.
        long lost = files.Sum(f => f.Damaged * f.BlockSize);

        // Max(1, blocks) keeps the division defined when no blocks were counted. In the closing
        // remark the dump check wins over the dictionary check.
        string summary = damaged == 0
            ? $"Scanned {blocks:N0} blocks in {files.Count:N0} file(s) — no corrupt blocks found."
            : $"{damaged:N0} of {blocks:N0} blocks are corrupt ({Pct((double)damaged / System.Math.Max(1, blocks))}, {ByteSize.Format(lost)}) and could not be read. " +
              $"Intact: {recoverable:N0} block(s)." +
              (session.IsDump ? " This was a dump, not a live file." : session.HasDictionary ? " Table names come from the file's own dictionary." : " Dictionary unknown.");

        doc.Sections.Add(new ReportSection("Summary", new ReportBlock[]
        {
            new ReportParagraph(summary),
            new ReportParagraph("These numbers describe what can and cannot be read directly from the file. No data has been changed.", "muted")
        }));
        doc.Sections.Add(ExportService.SourceSection(session));

        var rows = new List<string[]>();
        // Adds one row per damage run, taken only from files with damaged blocks. The block range
        // is inclusive, so a run starting at 100 with count 5 shows "100 – 104", and its offset is
        // 100 times the block size.
        foreach (var f in files.Where(d => d.Damaged > 0))
            foreach (var run in f.DamageRuns)
                rows.Add(new[]
                {
                    System.IO.Path.GetFileName(f.Path),
                    $"{run.Start:N0} – {run.Start + run.Count - 1:N0}",
                    ReportDocument.Count(run.Count),
                    ByteSize.Format(run.Start * f.BlockSize),
                    ByteSize.Format(run.Count * f.BlockSize),
                    Name(run.State)
                });

        // The header, width and flag arrays run parallel to the six columns, with the flags set on
        // the numeric ones. The whole section is left out when no file had a damage run.
        if (rows.Count > 0)
            doc.Sections.Add(new ReportSection("Corrupt regions", new ReportBlock[]
            {
                ReportDocument.Table(
                    new[] { "File", "Blocks", "Count", "Offset", "Size", "State" },
                    new[] { 3.0, 2.4, 1.2, 1.3, 1.3, 3.4 },
                    new[] { false, false, true, true, true, false },
                    rows, "None")
            }));

        return doc;
    }

    public static ReportDocument CaseReport(DatabaseSession session, CaseInfo? caseInfo, IReadOnlyList<Job> jobs)
    {
        var doc = new ReportDocument { Title = "WellaRio Case Report", Case = caseInfo };

        var files = session.FileConditions();
        long blocks = files.Sum(f => f.Blocks);
        long damaged = files.Sum(f => f.Damaged);
        // Only jobs whose status reports IsFinished are counted or listed.
        var completed = jobs.Where(j => j.Status.IsFinished()).ToList();

        // The summary joins three independent clauses: tables (or "no database" when closed),
        // block damage, and completed jobs.
        string summary =
            (session.State != SessionState.Closed
                ? $"{session.Tables.Count:N0} table(s) found" +
                  (session.HasDictionary ? "" : " — the catalog tables were not found, so no table names are available") + ". "
                : "No database is open. ") +
            (damaged == 0
                ? "All scanned blocks read cleanly. "
                : $"{damaged:N0} of {blocks:N0} blocks ({Pct((double)damaged / System.Math.Max(1, blocks))}) are unreadable. ") +
            (completed.Count == 0
                ? "No jobs have been run."
                : $"{completed.Count:N0} job(s) completed.");

        doc.Sections.Add(new ReportSection("Summary", new ReportBlock[] { new ReportParagraph(summary) }));
        doc.Sections.Add(ExportService.SourceSection(session));

        if (session.State != SessionState.Closed)
        {
            // Bytes here holds a summed block count per owner, and schemas are sorted by it,
            // largest first. It becomes a byte size only in the Data column, where it is
            // multiplied by the session block size; 1,000 blocks of 8192 bytes show as 8,192,000
            // bytes.
            var byOwner = session.Tables.GroupBy(t => t.Owner)
                .Select(g => (Owner: g.Key, Count: g.Count(), Bytes: g.Sum(session.BlocksOf)))
                .OrderByDescending(x => x.Bytes).ToList();
            int block = session.BlockSize;
            doc.Sections.Add(new ReportSection("Schemas", new ReportBlock[]
            {
                ReportDocument.Table(
                    new[] { "Schema", "Tables", "Data" },
                    new[] { 4.0, 1.5, 2.0 },
                    new[] { false, true, true },
                    byOwner.Select(s => new[] { s.Owner, ReportDocument.Count(s.Count), ByteSize.Format(s.Bytes * block) }).ToList(),
                    "")
            }));
        }

        if (completed.Count > 0)
        {
            // Any status other than the three named ones is shown as "Failed". Outcome is
            // preferred over Error, and an empty string is used when both are null.
            doc.Sections.Add(new ReportSection("Completed jobs", new ReportBlock[]
            {
                ReportDocument.Table(
                    new[] { "Job", "What", "Result", "Error or outcome", "Output" },
                    new[] { 2.2, 3.0, 1.6, 3.4, 3.4 },
                    new[] { false, false, false, false, false },
                    completed.Select(j => new[]
                    {
                        j.Id, j.Title,
                        j.Status switch { Core.Jobs.JobStatus.Succeeded => "Succeeded", Core.Jobs.JobStatus.Cancelled => "Cancelled", Core.Jobs.JobStatus.FinishedWithWarnings => "With warnings", _ => "Failed" },
                        j.Outcome ?? j.Error ?? "", j.OutputFolder
                    }).ToList(), ""),
            }));

            // Flattens every warning of every completed job into a job-id and warning row. The
            // Problems section appears only if at least one warning exists.
            var problems = completed.SelectMany(j => j.Warnings.Select(w => new[] { j.Id, w })).ToList();
            if (problems.Count > 0)
                doc.Sections.Add(new ReportSection("Problems", new ReportBlock[]
                {
                    ReportDocument.Table(
                        new[] { "Job", "Problem" },
                        new[] { 2.0, 9.0 },
                        new[] { false, false },
                        problems, "No problems")
                }));
        }

        return doc;
    }
}
