/*
 * Drives SqlQuery over an in-memory five-row table. A statement is parsed, bound to column names,
 * numeric flags and a row ceiling, fed row by row through Needed, Set and Offer, and finished into
 * result rows. The tests cover filtering, projection with NVL and TO_CHAR, grouping, sorting with
 * nulls, stopping early at LIMIT or the ceiling, and the messages for refused statements.
 */
using WellaRio.Oracle.Query;
using Xunit;

namespace WellaRio.Tests.Query;

public class SqlQueryTests
{
    private static readonly string[] Names = { "NAME", "DEPT", "SAL", "HIRED" };
    /// <summary>
    /// Only SAL is flagged numeric, so it compares as a number while the other columns compare as
    /// text.
    /// </summary>
    private static readonly bool[] Numeric = { false, false, true, false };

    private static readonly string?[][] Emp =
    {
        new[] { "Ann", "X", "10", "2020-01-15 00:00:00" },
        new[] { "Bob", null, "9", "2021-06-01 12:00:00" },
        new[] { "Cole", "Y", "20", "2020-03-02 08:30:00" },
        new[] { "Dora", "X", "5", null },
        new[] { "Abe", "Y", "100", "2022-11-30 23:59:59" },
    };

    /// <summary>Feeds the rows as SessionQuery does: the Needed columns, then Offer until it says stop.</summary>
    private static (SqlQuery.Runner Q, List<string?[]> Rows) Run(string sql, IEnumerable<string?[]> rows, long maxRows = 1000)
    {
        var q = SqlQuery.Parse(sql).Bind(Names, Numeric, maxRows);
        foreach (var r in rows)
        {
            foreach (int i in q.Needed) q.Set(i, r[i]);
            if (!q.Offer()) break;
        }
        return (q, q.Finish().ToList());
    }

    /// <summary>
    /// Joins one column of the result, writing &lt;null&gt; for a null, so the order and the nulls
    /// can be checked as a single string.
    /// </summary>
    private static string Col(List<string?[]> rows, int i = 0) => string.Join(",", rows.Select(r => r[i] ?? "<null>"));

    [Fact]
    public void GroupByCountsEachGroupAndOrdersByTheCount()
    {
        const string sql = "-- Examples:\n select DEPT, count(*) from hr.EMP where NAME like 'A%' or SAL < 10 group by DEPT order by 2 desc, 1;";
        var parsed = SqlQuery.Parse(sql);
        // A leading line comment and a trailing semicolon are accepted, the owner prefix is split
        // off, and a missing LIMIT shows as -1.
        Assert.Equal(("hr", "EMP", -1L), (parsed.Owner, parsed.Table, parsed.Limit));

        var (q, rows) = Run(sql, Emp);
        Assert.Equal(new[] { "DEPT", "count(*)" }, q.ColumnNames);
        // Trace: the filter keeps Ann and Abe by name and Bob and Dora by salary. That gives X
        // with 2 rows, and Y and null with 1 each. Ordering by count descending, then by DEPT with
        // nulls last, gives X, Y, null.
        Assert.Equal("X,Y,<null>", Col(rows));
        Assert.Equal("2,1,1", Col(rows, 1));
        Assert.Equal(5, q.RowsRead);
        // Even with no row matching, COUNT(*) still yields one row holding 0.
        Assert.Equal("0", Run("SELECT COUNT(*) FROM EMP WHERE SAL > 1000", Emp).Rows.Single()[0]);
    }

    [Theory]
    [InlineData("SAL > 9", "Ann,Cole,Abe")]                  // numbers compare as numbers
    [InlineData("NAME < 'B'", "Ann,Abe")]                    // text as text
    [InlineData("SAL BETWEEN 9 AND 20", "Ann,Bob,Cole")]
    [InlineData("SAL NOT BETWEEN 9 AND 20", "Dora,Abe")]
    [InlineData("NAME LIKE '_o__'", "Cole,Dora")]
    [InlineData("NAME NOT LIKE '%e'", "Ann,Bob,Dora")]
    [InlineData("DEPT IS NULL", "Bob")]
    [InlineData("HIRED IS NOT NULL AND DEPT <> 'Y'", "Ann")]
    [InlineData("NOT DEPT = 'X'", "Cole,Abe")]               // a NULL is neither equal nor unequal
    [InlineData("NOT (SAL = 10 OR NAME = 'Bob') AND SAL >= 5", "Cole,Dora,Abe")]
    public void WhereKeepsTheMatchingRows(string where, string names)
    {
        Assert.Equal(names, Col(Run("SELECT NAME FROM EMP WHERE " + where, Emp).Rows));
    }

    [Fact]
    public void SelectListReadsOnlyItsColumnsAndAppliesNvlAndToChar()
    {
        var (q, rows) = Run("SELECT NVL(DEPT, '<none>'), TO_CHAR(HIRED, 'YYYY-MM'), \"NAME\" FROM EMP WHERE SAL < 10", Emp);
        Assert.Equal(new[] { "NVL(DEPT, '<none>')", "TO_CHAR(HIRED, 'YYYY-MM')", "NAME" }, q.ColumnNames);
        // All four columns are needed, because the WHERE clause reads SAL even though it is not
        // selected.
        Assert.Equal(new[] { 0, 1, 2, 3 }, q.Needed);
        Assert.Equal(new[] { "<none>", "2021-06", "Bob" }, rows[0]);
        // Dora's null HIRED gives null from TO_CHAR, while NVL turned Bob's null DEPT into text on
        // the row above.
        Assert.Equal(new[] { "X", null, "Dora" }, rows[1]);
        Assert.Equal(new[] { 1 }, SqlQuery.Parse("SELECT DEPT FROM EMP").Bind(Names, Numeric, 10).Needed);
    }

    [Theory]
    [InlineData("SELECT * FROM EMP LIMIT 2", 1000, 2, false)]   // LIMIT met: stop at once
    [InlineData("SELECT * FROM EMP", 3, 4, true)]               // the ceiling: stop at the next match
    [InlineData("SELECT * FROM EMP LIMIT 50", 3, 4, true)]
    public void WithoutOrderByOfferStopsOnceEnoughRowsAreTaken(string sql, long maxRows, long read, bool truncated)
    {
        var (q, rows) = Run(sql, Emp, maxRows);
        Assert.Equal(Names, q.ColumnNames);
        Assert.Equal(Emp.Take(rows.Count), rows);
        // Without ORDER BY, a LIMIT that is met stops after two reads with no truncation. A
        // ceiling of 3 reads a fourth matching row to learn that more exist, keeps three and sets
        // Truncated. A LIMIT of 50, above the ceiling, changes nothing.
        Assert.Equal((read, truncated), (q.RowsRead, q.Truncated));
    }

    [Theory]
    [InlineData("ORDER BY SAL DESC LIMIT 3", 1000, "2999,2998,2997", false)]
    [InlineData("ORDER BY 2 LIMIT 3", 1000, "0,1,2", false)]
    [InlineData("ORDER BY SAL", 2, "0,1", true)]
    public void OrderByWithLimitKeepsTheLeadingRowsOfAllThatWereRead(string order, long maxRows, string sals, bool truncated)
    {
        // Salaries 0..2999 in a scrambled order, more rows than are kept between sorts.
        var rows = Enumerable.Range(0, 3000).Select(i => new[] { "n", "d", (i * 7 % 3000).ToString(), null });
        var (q, kept) = Run("SELECT NAME, SAL FROM EMP " + order, rows, maxRows);
        // Because i * 7 % 3000 hits every value from 0 to 2999 exactly once, the top three in
        // descending order are 2999, 2998 and 2997. ORDER BY 2 refers to SAL's position in the
        // select list.
        Assert.Equal(sals, Col(kept, 1));
        // Sorting has to see every row, so all 3000 rows are read even when only a few are kept.
        Assert.Equal((3000L, truncated), (q.RowsRead, q.Truncated));
    }

    [Fact]
    public void OrderBySortsTextAndPutsNullsLastAscendingFirstDescending()
    {
        Assert.Equal("X,X,Y,Y,<null>", Col(Run("SELECT DEPT FROM EMP ORDER BY DEPT ASC", Emp).Rows));
        // DESC puts Bob's null DEPT first, then Y ordered by SAL descending (Abe 100, Cole 20),
        // then X (Ann 10, Dora 5).
        Assert.Equal("Bob,Abe,Cole,Ann,Dora", Col(Run("SELECT NAME FROM EMP ORDER BY DEPT DESC, SAL DESC", Emp).Rows));
    }

    [Theory]
    [InlineData("SELECT NAME, BONUS FROM EMP", "No column called BONUS")]
    [InlineData("SELECT NAME FROM EMP WHERE BONUS > 1", "No column called BONUS")]
    [InlineData("DELETE FROM EMP", "Only SELECT")]
    [InlineData("SELECT NAME FROM EMP WHERE", "Syntax error")]
    [InlineData("SELECT NAME FROM EMP WHERE SAL 5", "Syntax error near '5'")]
    [InlineData("SELECT NAME FROM EMP WHERE NAME = 'x", "Syntax error")]
    [InlineData("SELECT NAME, COUNT(*) FROM EMP GROUP BY DEPT", "NAME must be in the GROUP BY")]
    [InlineData("SELECT NAME FROM EMP ORDER BY 2", "ORDER BY 2")]
    public void BadStatementsAreRefusedWithTheReason(string sql, string reason)
    {
        // The exception may come from Parse or from Bind. Unknown columns such as BONUS can only
        // be detected once the names are bound.
        var error = Assert.Throws<SqlQueryException>(() => SqlQuery.Parse(sql).Bind(Names, Numeric, 10));
        Assert.Contains(reason, error.Message);
    }
}
