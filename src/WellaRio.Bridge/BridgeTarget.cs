using System.Data.Common;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using Strings;

namespace WellaRio.Bridge;

public sealed class BridgeTarget
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 1521;
    public string Service { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Schema { get; set; } = "";
    public bool CreateTables { get; set; } = true;

    /// <summary>The Oracle-managed connection string.</summary>
    public string ConnectionString
    {
        get
        {
            // A user named admin, in any letter case, gets extra connection-string text appended
            // below. Any other user gets the builder's string unchanged.
            bool cloud = User.Trim().Equals("admin", StringComparison.OrdinalIgnoreCase);
            var builder = new OracleConnectionStringBuilder
            {
                UserID = User.Trim(),
                Password = Password,
                DataSource = $"{Host.Trim()}:{Port.ToString(CultureInfo.InvariantCulture)}/{Service.Trim()}",
                ConnectionTimeout = 20,
            };
            // The appended text is raw concatenation after the builder output, so it must begin
            // with its own separator to form a valid key/value pair.
            return builder.ConnectionString + (cloud ? StringTable.LookupString2() : "");
        }
    }

    /// <summary>Problem text for the destination fields, or null when they look usable.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Host)) return "Enter the Oracle host name.";
        // The range matches TCP ports; zero and negative values are rejected.
        if (Port is < 1 or > 65535) return "Enter a valid port, usually 1521.";
        if (string.IsNullOrWhiteSpace(Service)) return "Enter the service name.";
        if (string.IsNullOrWhiteSpace(User)) return "Enter an Oracle user name.";
        return null;
    }

    /// <summary>Logs in and returns the server's version banner; throws on failure.</summary>
    public string Test()
    {
        // Disposing the connection closes it, even when the query throws.
        using var connection = new OracleConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT banner_full FROM v$version WHERE banner LIKE 'Oracle%' AND ROWNUM = 1";
        // If the query returns no row, the scalar converts to an empty string and the driver's
        // version string is returned instead.
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) is { Length: > 0 } banner ? banner : connection.ServerVersion;
    }
}
