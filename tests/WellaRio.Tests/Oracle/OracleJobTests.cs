/*
 * Opens the test data file through OraDatabase, scans it and checks the block map: the counts of
 * good, empty and damaged blocks, the damage run and the table's block run. It then checks that a
 * second open reuses the scan cache and produces the same map.
 */
using WellaRio.Oracle.Storage;
using WellaRio.Tests.TestData;
using Xunit;
using F = WellaRio.Tests.TestData.OracleTestFiles;

namespace WellaRio.Tests.Oracle;

/// <summary>The Oracle part's jobs, run on the data file and dump the tests make.</summary>
public sealed class OracleJobTests(OracleTestFiles files) : IClassFixture<OracleTestFiles>
{
    [Fact]
    public void OpenAndScanCountBlockStatesWithTheDamagedBlockAndReuseTheScanCache()
    {
        var junk = Path.Combine(Directory.CreateDirectory(Path.Combine(files.Folder, "junk")).FullName, "readme.txt");
        File.WriteAllText(junk, "not a data file");
        var cache = Path.Combine(files.Folder, "scan-cache");
        // OpenGrouped returns the databases it could build and adds each file it rejects, with its
        // path and reason, to this list.
        var rejected = new List<(string Path, string Reason)>();

        using (var db = Assert.Single(OraDatabase.OpenGrouped([files.DataFile, junk], rejected)))
        {
            Assert.Equal(F.DbName, db.Name);
            Assert.Equal(junk, Assert.Single(rejected).Path);
            // No cache file exists on the first open, so ScanCached reports false. The second open
            // finds the cache this one left behind and reports true, and AssertMap has to pass
            // both times.
            Assert.False(db.ScanCached(cache));
            AssertMap(db.Map!);
        }
        using (var again = Assert.Single(OraDatabase.OpenGrouped([files.DataFile])))
        {
            Assert.True(again.ScanCached(cache));
            AssertMap(again.Map!);
        }

        static void AssertMap(BlockMap map)
        {
            var f = Assert.Single(map.Files);
            Assert.Equal((F.GoodBlocks, F.EmptyBlocks, 1L, F.BlockCount), (f.Good, f.Empty, f.ChecksumMismatch, f.Total));
            Assert.Equal(new DamageRun(F.DamagedBlock, 1, BlockState.ChecksumMismatch), Assert.Single(f.DamageRuns));
            Assert.Equal(new BlockRun(0, 11, 1), Assert.Single(map.TableBlocks((uint)F.TableObj)));
        }
    }
}
