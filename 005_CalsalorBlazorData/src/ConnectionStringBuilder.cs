using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;


namespace Calsalor.Blazor.Data;

/// <summary>
/// Composition and parsing of SQL Server connection strings, backed by
/// <see cref="SqlConnectionStringBuilder"/>. Passwords travel through the builder
/// in memory only — they are never written to disk by this class.
/// </summary>
public static class ConnectionStringBuilder
{
    public static string Compose(SqlConnectionParts p)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = p.Port is > 0
                ? $"{p.Server},{p.Port}"
                : p.Server,
            InitialCatalog = p.Database,
            Encrypt = p.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = p.TrustServerCertificate,
        };

        if (p.AuthMode == SqlAuthMode.Windows)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.IntegratedSecurity = false;
            b.UserID = p.Username ?? "";
            b.Password = p.Password ?? "";
        }

        // A null or non-positive timeout leaves the builder's default in place.
        if (p.ConnectTimeout is > 0)
        {
            b.ConnectTimeout = p.ConnectTimeout.Value;
        }

        return b.ConnectionString;
    }

    /// <summary>
    /// Best-effort decomposition of a connection string into form parts.
    /// An unparseable string yields empty parts.
    /// </summary>
    public static SqlConnectionParts Parse(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return SqlConnectionParts.Empty;
        }

        SqlConnectionStringBuilder b;
        try
        {
            b = new SqlConnectionStringBuilder(connectionString);
        }
        catch
        {
            return SqlConnectionParts.Empty;
        }

        string dataSource = b.DataSource ?? "";
        int? port = null;
        // The port is split off the last comma only when the text after it parses as an integer,
        // so "db01,1433" gives server "db01" and port 1433. Any other suffix stays part of the
        // server name.
        int comma = dataSource.LastIndexOf(',');
        if (comma >= 0 && int.TryParse(dataSource[(comma + 1)..].Trim(), out int parsedPort))
        {
            port = parsedPort;
            dataSource = dataSource[..comma].Trim();
        }

        // With Windows authentication, any user name or password in the string is dropped.
        bool useWindows = b.IntegratedSecurity;

        // Every option other than Optional, including Mandatory and Strict, reads back as
        // encrypted.
        bool encrypt = b.Encrypt != SqlConnectionEncryptOption.Optional;

        // The builder reports a default timeout even when the string sets none, so only an
        // explicit key yields a value. This keeps parse-then-compose from adding a timeout.
        // ContainsKey is true for every supported keyword; ShouldSerialize only for one set (under
        // either synonym).
        bool hasTimeout = b.ShouldSerialize("Connect Timeout");

        return new SqlConnectionParts(
            Server: dataSource,
            Port: port,
            Database: b.InitialCatalog ?? "",
            AuthMode: useWindows ? SqlAuthMode.Windows : SqlAuthMode.Sql,
            Username: useWindows ? null : b.UserID,
            Password: useWindows ? null : b.Password,
            Encrypt: encrypt,
            TrustServerCertificate: b.TrustServerCertificate,
            ConnectTimeout: hasTimeout ? b.ConnectTimeout : null);
    }

    /// <summary>Connection string with any Password/Pwd value masked, e.g. for logs and UI echo.</summary>
    public static string Mask(string connectionString) =>
        string.IsNullOrEmpty(connectionString)
            ? ""
            : Regex.Replace(connectionString,
                @"(?i)\b(Password|Pwd)\s*=\s*(""(?:[^""]|"""")*""|'(?:[^']|'')*'|[^;]*)", "$1=***");
}
