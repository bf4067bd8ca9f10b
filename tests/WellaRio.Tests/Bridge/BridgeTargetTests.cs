/*
 * Checks that BridgeTarget validates the Oracle host, port, service and user one field at a time.
 * It also checks that its connection string parses back through the Oracle client's own builder
 * with every value trimmed.
 */
using Oracle.ManagedDataAccess.Client;
using WellaRio.Bridge;
using Xunit;

namespace WellaRio.Tests.Bridge;

public class BridgeTargetTests
{
    /// <summary>
    /// Validate returns the first problem as a message, or null when nothing is wrong.
    /// Whitespace-only text counts as missing, and ports 0 and 65536 are refused while 65535
    /// passes.
    /// </summary>
    [Theory]
    [InlineData(" ", 1521, "ORCL", "scott", "Enter the Oracle host name.")]
    [InlineData("127.0.0.1", 0, "ORCL", "scott", "Enter a valid port, usually 1521.")]
    [InlineData("127.0.0.1", 65536, "ORCL", "scott", "Enter a valid port, usually 1521.")]
    [InlineData("127.0.0.1", 1521, "", "scott", "Enter the service name.")]
    [InlineData("127.0.0.1", 1521, "ORCL", "  ", "Enter an Oracle user name.")]
    [InlineData("127.0.0.1", 65535, "ORCL", "scott", null)]
    public void ValidateRefusesEachMissingField(string host, int port, string service, string user, string? problem) =>
        Assert.Equal(problem, new BridgeTarget { Host = host, Port = port, Service = service, User = user }.Validate());

    [Fact]
    public void ConnectionStringCarriesTheTrimmedFields()
    {
        var target = new BridgeTarget { Host = " 127.0.0.1 ", Port = 1522, Service = " ORCLPDB1 ", User = " scott ", Password = "t;ger" };
        var parsed = new OracleConnectionStringBuilder(target.ConnectionString);
        Assert.Equal("scott", parsed.UserID);
        // The password contains a semicolon, which is the builder's own separator, yet it reads
        // back whole; ConnectionString therefore writes it in a form the builder can parse back.
        Assert.Equal("t;ger", parsed.Password);
        // After trimming, host, port and service are joined as host:port/service.
        Assert.Equal("127.0.0.1:1522/ORCLPDB1", parsed.DataSource);
        Assert.Equal(20, parsed.ConnectionTimeout);
    }
}
