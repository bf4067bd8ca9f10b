/*
 * Feeds stored Oracle NUMBER byte strings to OraNumber and checks the decimal text, the refusals
 * and the whole-number conversion. It also checks OraCharset's lookup of NLS character set names.
 */
using System.Text;
using WellaRio.Oracle.Types;
using Xunit;

namespace WellaRio.Tests.Oracle;

/// <summary>Oracle NUMBER bytes and NLS character set names.</summary>
public sealed class OraTypesTests
{
    [Theory]
    [InlineData("80", "0")]
    [InlineData("C20218", "123")]
    [InlineData("C202", "100")]
    [InlineData("3D644E66", "-123")]
    [InlineData("C10233", "1.5")]
    [InlineData("C006", "0.05")]
    [InlineData("3F3366", "-0.5")]
    [InlineData("BF06", "0.0005")]
    public void NumberBytesFormatAsDecimalText(string hex, string text)
    {
        // The builder starts with "x=" to prove that TryFormat appends after existing text instead
        // of replacing it.
        var sb = new StringBuilder("x=");
        Assert.True(OraNumber.TryFormat(Convert.FromHexString(hex), sb));
        Assert.Equal("x=" + text, sb.ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("C1")]
    [InlineData("C100")]
    [InlineData("C10201")]
    [InlineData("8001")]
    [InlineData("3D00")]
    public void BytesThatAreNoNumberAreRefused(string hex)
    {
        var sb = new StringBuilder();
        // Every entry point refuses in the same way: TryFormat returns false and appends nothing,
        // ToText gives null, and ToInt64 returns the fallback passed in, here -7.
        Assert.False(OraNumber.TryFormat(Convert.FromHexString(hex), sb));
        Assert.Equal("", sb.ToString());
        Assert.Null(OraNumber.ToText(Convert.FromHexString(hex)));
        Assert.Equal(-7, OraNumber.ToInt64(Convert.FromHexString(hex), -7));
    }

    [Theory]
    [InlineData("80", true, 0L)]
    [InlineData("C20218", true, 123L)]
    [InlineData("3D644E66", true, -123L)]
    [InlineData("C50203040506", true, 102030405L)]
    [InlineData("C10233", false, 0L)]
    [InlineData("CC02", false, 0L)]
    public void NumberToInt64OnlyForWholeNumbersInRange(string hex, bool ok, long value)
    {
        // The bytes that format as 1.5 in the first test are refused here because the value is not
        // whole. A failed conversion leaves the out value at 0.
        Assert.Equal(ok, OraNumber.TryToInt64(Convert.FromHexString(hex), out long v));
        Assert.Equal(value, v);
    }

    [Theory]
    [InlineData("AL32UTF8", 65001)]
    [InlineData("al16utf16", 1201)]
    [InlineData("WE8MSWIN1252", 1252)]
    [InlineData("WE8ISO8859P1", 28591)]
    [InlineData("NOSUCHSET", null)]
    [InlineData("", null)]
    public void CharsetFindMapsNlsNames(string name, int? codePage)
    {
        // The lookup ignores case, and an unknown or empty name gives null, so CodePage reads as
        // null too.
        Assert.Equal(codePage, OraCharset.Find(name)?.CodePage);
    }
}
