/*
 * Tests the rotating file log, which keeps a size-capped current file plus numbered archives and
 * can read, export and clear them. The file also tests the path rules that refuse an output folder
 * at or under a source file's folder and that clean up file names.
 */
using WellaRio.Core.Logging;
using WellaRio.Core.Safety;
using WellaRio.Logging;
using Xunit;

namespace WellaRio.Tests.Core;

/// <summary>Runs apart from the other tests: each log manager sets the static log file list.</summary>
[CollectionDefinition(nameof(LogAndPathTests), DisableParallelization = true)]
[Collection(nameof(LogAndPathTests))]
public class LogAndPathTests
{
    [Fact]
    public void LogRotatesPastItsSizeAndReadsExportsAndClears()
    {
        using var temp = new TempFolder();
        // The asserts below show that the level is Info, the current file stays within 200 bytes
        // and three files are kept. Twelve lines of about fifty characters therefore force several
        // rotations.
        var log = new FileLogManager(temp.File("logs"), LogLevel.Info, 200, 3);
        log.Write(LogChannel.App, LogLevel.Debug, "below the level");
        for (int i = 0; i < 12; i++)
            log.Info(LogChannel.App, $"line {i:D2} " + new string('x', 40));

        Assert.Equal(new[] { "wellario.log", "wellario.1.log", "wellario.2.log" }, FileLogManager.LogFiles);
        var current = log.ReadLog(FileLogManager.CurrentLog, 1_000_000);
        Assert.Contains("line 11", current);
        Assert.DoesNotContain("below the level", current);
        Assert.True(new FileInfo(temp.File("logs/wellario.log")).Length <= 200);
        // Asking for at most 20 characters returns exactly 20, so ReadLog cuts a longer file down
        // to the limit.
        Assert.Equal(20, log.ReadLog(FileLogManager.CurrentLog, 20).Length);

        log.Export(temp.File("all.log"));
        var all = File.ReadAllText(temp.File("all.log"));
        Assert.True(all.IndexOf("line 08") < all.IndexOf("line 11"));
        Assert.DoesNotContain("line 00", all);

        // Clear deletes the two archives and returns their count, while the current file keeps its
        // lines.
        Assert.Equal(2, log.Clear());
        Assert.Equal(string.Empty, log.ReadLog("wellario.1.log", 100));
        Assert.Contains("line 11", log.ReadLog(FileLogManager.CurrentLog, 1000));
    }

    [Fact]
    public void OutputFolderIsRefusedWhenItIsOrLiesInsideASourceFolder()
    {
        using var temp = new TempFolder();
        var sources = new[] { temp.File("data/system01.dbf") };

        Assert.NotNull(PathSafety.ValidateOutputFolder(temp.File("data"), sources));
        Assert.NotNull(PathSafety.ValidateOutputFolder(temp.File("data/export"), sources));
        Assert.NotNull(PathSafety.ValidateOutputFolder("", sources));
        // A sibling folder whose name only starts with the source folder's name is accepted, so
        // the check compares whole path parts rather than text prefixes.
        Assert.Null(PathSafety.ValidateOutputFolder(temp.File("data-export"), sources));
        Assert.Equal("a_b_c", PathSafety.SanitizeFileName("a/b:c", "x"));
        Assert.Equal("x", PathSafety.SanitizeFileName("  ", "x"));
    }
}
