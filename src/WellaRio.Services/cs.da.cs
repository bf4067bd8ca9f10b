namespace cs;

/// <summary>
/// The texts of the export run and its report (<see cref="WellaRio.Services.ExportService"/>):
/// status words, problem phrases, file names, report headings and the source description.
/// </summary>
internal static class da
{
    // ----- shared pieces -----
    internal static string h() => "";
    internal static string P() => ".";
    internal static string s() => " of ";
    internal static string aI() => ")";
    internal static string ai() => "; ";
    internal static string ar() => ",";

    // ----- a table's status -----
    internal static string ab() => "Failed";
    internal static string aB() => "Clean";
    internal static string aa() => "With problems";

    // ----- why a table is short of clean -----
    internal static string aC() => " unreadable blocks";
    internal static string ac() => " compressed blocks skipped";
    internal static string aD() => " bad row slots";
    internal static string ad() => " partial rows";
    internal static string aE() => " LOBs not read";
    internal static string ae() => " invalid values";
    internal static string aF() => " bytes skipped in ";
    internal static string af() => " resyncs";
    internal static string aG() => "expected ";
    internal static string ag() => " rows, read ";
    internal static string aH() => "";
    internal static string ah() => " rows rejected by the target (";

    // ----- the run -----
    internal static string aJ() => " (table ";
    internal static string aj() => "A direct load needs a target database.";
    internal static string aK() => "The target database refused: ";
    internal static string Ca() => "The dump holds no data stream for this table.";
    internal static string ak() => ": ";
    internal static string aL() => " rows exported";
    internal static string al() => " rows exported, with problems: ";
    internal static string aM() => "Writing the reports…";
    internal static string am() => "summary.csv";
    internal static string aN() => "report.html";
    internal static string an() => "report.pdf";
    internal static string aO() => "The PDF report could not be written (";
    internal static string ao() => "); the HTML report holds the same content.";
    internal static string aP() => " rows from ";
    internal static string ap() => " with problems";
    internal static string aq() => "1 table";
    internal static string aQ() => " tables";
    internal static string aR() => "Owner,Table,Kind,Status,Rows,Deleted rows,Partial rows,Unreadable blocks,Bad row slots,LOBs not read,Invalid values,Output file,Problems";

    // ----- the report: summary -----
    internal static string aS() => "WellaRio Export Report";
    internal static string au() => " exported; every table was read cleanly.";
    internal static string @as() => " exported: ";
    internal static string aT() => " clean";
    internal static string at() => ", ";
    internal static string aU() => " with problems (see Tables below).";
    internal static string aV() => "Summary";
    internal static string av() => "decision";

    // ----- the report: output -----
    internal static string aW() => "SQL INSERT script";
    internal static string aw() => "CSV";
    internal static string aX() => "Direct load into Oracle at ";
    internal static string ax() => ":";
    internal static string aY() => "/";
    internal static string ay() => " as ";
    internal static string aZ() => "SQL*Loader data and control files";
    internal static string By() => "NDJSON (one JSON object per line)";
    internal static string BZ() => "Parquet";
    internal static string az() => "Output";
    internal static string BA() => "Format";
    internal static string BB() => "Log folder";
    internal static string Ba() => "Folder";
    internal static string Bb() => "Target schema";
    internal static string BC() => "as in the source";
    internal static string Bc() => "Export time";
    internal static string BD() => @"hh\:mm\:ss";

    // ----- the report: tables -----
    internal static string Bd() => "Tables";
    internal static string BE() => "Table";
    internal static string Be() => "Kind";
    internal static string BF() => "Status";
    internal static string Bf() => "Rows";
    internal static string BG() => "Problems";
    internal static string Bg() => "the full list is in summary.csv";
    internal static string BH() => "Row counts include deleted rows where the export read them. Every table's counts are in summary.csv next to this report.";
    internal static string Bh() => "muted";

    // ----- the report: source, a dump -----
    internal static string BI() => "Dump file";
    internal static string Bi() => "Oracle Data Pump dump";
    internal static string BJ() => "Size";
    internal static string Bj() => "Character set";
    internal static string BK() => "File header";
    internal static string BL() => "intact";
    internal static string Bk() => "damaged";
    internal static string Bl() => "Damaged head";
    internal static string Bm() => "none";
    internal static string BM() => " bytes (";
    internal static string BN() => "Trailer";
    internal static string Bn() => " bytes after the last full block";
    internal static string BO() => "Master table";
    internal static string Bo() => "not found";
    internal static string BP() => "found, ";
    internal static string Bp() => " catalogue entries";
    internal static string BQ() => "Access";
    internal static string Bq() => "Read-only, straight from the dump file; nothing was changed.";

    // ----- the report: source, data files -----
    internal static string g() => "Database";
    internal static string BR() => "Oracle version";
    internal static string Br() => "unknown";
    internal static string BS() => "unknown (no dictionary)";
    internal static string Bs() => "Dictionary";
    internal static string Bt() => "read from the data files";
    internal static string BT() => "not available: ";
    internal static string BU() => "Data files";
    internal static string Bu() => " files, ";
    internal static string BV() => "Read-only, straight from the data files; nothing was changed.";

    // ----- the report: file conditions -----
    internal static string cR() => "OK";
    internal static string cr() => "0.0";
    internal static string CN() => "%";
    internal static string Bv() => "File";
    internal static string BW() => "Tablespace";
    internal static string Bw() => "Blocks";
    internal static string BX() => "Damaged";
    internal static string Bx() => "Damaged %";
    internal static string BY() => "Source";
}
