/*
 * Runs exports through TableExporter and SqlRowWriter and reads the output back, checking that
 * what one piece writes matches what another piece names or expects. The loader test goes through
 * scan, dictionary load and export. The insert test builds one row by hand from stored bytes and
 * compares the statement that the writer produces.
 */
using System.Text;
using System.Text.RegularExpressions;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Export;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;
using WellaRio.Tests.TestData;
using Xunit;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.Oracle;

/// <summary>Where one piece of the export writes what another reads.</summary>
public sealed class OracleSlipTests(OracleTestFiles files) : IClassFixture<OracleTestFiles>
{
    [Fact]
    public void LoaderControlFileNamesThePackedLobFileWithItsTenDigitLengths()
    {
        using var db = Assert.Single(OraDatabase.OpenGrouped([files.DataFile]));
        db.Scan();
        var dict = OraDictionary.Load(db);
        var result = new TableExporter(db, dict).Export(dict.Table(F.Owner, F.Table)!, ExportFormat.SqlLoader, Path.Combine(files.Folder, "loader"));

        Assert.Null(result.Error);
        // The control file shares the output file's name with a .ctl extension, and its INFILE
        // names the data file by bare file name rather than a full path.
        var ctl = File.ReadAllText(Path.ChangeExtension(result.OutputFile!, ".ctl"));
        Assert.Contains("INFILE '" + Path.GetFileName(result.OutputFile) + "' \"STR X'1E0A'\"", ctl);
        var lobFile = Regex.Match(ctl, "LOBFILE\\(CONSTANT '([^']+)'\\)").Groups[1].Value;
        var clob = Encoding.UTF8.GetByteCount(F.ClobText).ToString("D10") + F.ClobText;
        // The LOB file holds each value as its UTF-8 byte count in ten zero-padded digits followed
        // by the text. Here that is the CLOB, then two entries of length zero.
        Assert.Equal(clob + "0000000000" + "0000000000", File.ReadAllText(Path.Combine(Path.GetDirectoryName(result.OutputFile)!, lobFile)));
    }

    [Fact]
    public void SqlInsertWritesFloatSpecialsZonedTimestampsAndBlobsAsOracleReadsThem()
    {
        OraColumn[] cols = [new() { Name = "F", Type = OraType.Float4 }, new() { Name = "D", Type = OraType.Float8 }, new() { Name = "TZ", Type = OraType.TimestampTz },
            new() { Name = "TZR", Type = OraType.TimestampTz }, new() { Name = "B", Type = OraType.Blob }];
        byte[][] stored = [[0x00, 0x7F, 0xFF, 0xFF], [0xFF, 0xF8, 0, 0, 0, 0, 0, 0], [120, 124, 3, 1, 11, 1, 1, 0, 0, 0, 0, 25, 90],
            [120, 124, 3, 1, 11, 1, 1, 0, 0, 0, 0, 0x81, 0x10]];
        var values = new RowValues(cols);
        // stored has four entries for five columns, so only the first four go through
        // OraValue.Format. The BLOB in column 4 is filled by hand as binary hex text.
        for (int i = 0; i < stored.Length; i++) values.Kind[i] = OraValue.Format(cols[i].Type, stored[i], Encoding.UTF8, values.Text[i]);
        values.Kind[4] = ValueKind.Binary;
        values.Text[4].Append("CAFE");
        var path = Path.Combine(files.Folder, "specials.sql");

        // The using block closes the writer before the file is read back, so the whole statement
        // is on disk when it is checked.
        using (var writer = new SqlRowWriter(path))
        {
            writer.Begin(new OraTable { Owner = F.Owner, Name = "T" }, cols);
            writer.Write(values);
            writer.End(1);
        }
        Assert.Contains(" values (-BINARY_FLOAT_INFINITY, BINARY_DOUBLE_NAN, "
            + "TO_TIMESTAMP_TZ('2024-03-01 15:30:00 +05:30', 'SYYYY-MM-DD HH24:MI:SS.FF9TZH:TZM'), "
            + "TO_TIMESTAMP_TZ('2024-03-01 10:00:00 +00:00', 'SYYYY-MM-DD HH24:MI:SS.FF9TZH:TZM'), TO_BLOB(HEXTORAW('CAFE')));", File.ReadAllText(path));
    }
}
