using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Data;

/// <summary>Result of a throwaway Test Connection attempt — never persisted, never logged.</summary>
public sealed record CalsalorConnectionTestResult(bool Ok, string Message);

/// <summary>Throwaway SqlConnection probe used by the connection dialog's Test Connection
/// and Refresh Databases buttons. Takes the parts as they currently are in the form —
/// the targeted server's and database's, not this app's. Never saves anything; a failure
/// is a message in the dialog.</summary>
public static class SqlConnectionProbe
{
    public static async Task<CalsalorConnectionTestResult> TestAsync(SqlConnectionParts parts, CancellationToken ct = default)
    {
        // A missing server is reported as a message without attempting a connection.
        if (string.IsNullOrWhiteSpace(parts.Server))
        {
            return new CalsalorConnectionTestResult(false, "Server is required.");
        }

        try
        {
            await using var cn = new SqlConnection(ConnectionStringBuilder.Compose(parts));
            await cn.OpenAsync(ct);
            await using var cmd = new SqlCommand("SELECT 1", cn);
            await cmd.ExecuteScalarAsync(ct);
            // On success the message carries the server version string, or an empty string if
            // none.
            return new CalsalorConnectionTestResult(true, cn.ServerVersion ?? "");
        }
        // Never rethrow; a failure is the Message, nothing else leaks.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CalsalorConnectionTestResult(false, ex.Message);
        }
    }

    /// <summary>Online, non-system databases on the targeted server — master always
    /// exists there, so this query cannot fail for want of one.</summary>
    public static async Task<IReadOnlyList<string>> ListDatabasesAsync(SqlConnectionParts parts, CancellationToken ct = default)
    {
        var list = new List<string>();
        // Unlike TestAsync, failures here throw to the caller rather than being turned into a
        // message.
        await using var cn = new SqlConnection(ConnectionStringBuilder.Compose(ForDiscovery(parts)));
        await cn.OpenAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name", cn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(r.GetString(0));
        }
        return list;
    }

    /// <summary>
    /// Only Database is replaced; server and credentials are kept as given.
    /// </summary>
    public static SqlConnectionParts ForDiscovery(SqlConnectionParts parts) => parts with { Database = "master" };
}
