/*
 * Runs parameterized SQL against SQL Server. Every call opens a new SqlConnection from
 * DbOptions.ConnectionString, builds a command with Cmd, runs it, and disposes the command and
 * connection before returning. No connection or transaction is shared between calls.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace TcmbKur.Core.Data;

public sealed class SqlHelper
{
    private readonly DbOptions _options;

    public SqlHelper(DbOptions options)
    {
        _options = options;
    }

    public int Execute(string sql, params (string Name, object? Value)[] p)
    {
        using var con = Open();
        using var cmd = Cmd(con, sql, p);
        // Returns the affected row count; for the MERGE upserts this is 1 when a row was inserted
        // or updated.
        return cmd.ExecuteNonQuery();
    }

    public async Task<int> ExecuteAsync(string sql, CancellationToken ct,
        params (string Name, object? Value)[] p)
    {
        await using var con = await OpenAsync(ct);
        await using var cmd = Cmd(con, sql, p);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public T? ExecuteScalar<T>(string sql, params (string Name, object? Value)[] p)
    {
        using var con = Open();
        using var cmd = Cmd(con, sql, p);
        var result = cmd.ExecuteScalar();
        // ExecuteScalar yields the first column of the first row. No row or a NULL gives
        // default(T); otherwise ChangeType converts it, for example an int 5 requested as string
        // becomes "5".
        return result is null or DBNull ? default : (T?)Convert.ChangeType(result, typeof(T));
    }

    public List<T> Query<T>(string sql, Func<IDataRecord, T> map,
        params (string Name, object? Value)[] p)
    {
        using var con = Open();
        using var cmd = Cmd(con, sql, p);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        // map is called once per row while the reader is positioned on it, so it must copy values
        // out rather than keep the record.
        while (r.Read())
            list.Add(map(r));
        return list;
    }

    private SqlConnection Open()
    {
        var con = new SqlConnection(_options.ConnectionString);
        con.Open();
        return con;
    }

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        var con = new SqlConnection(_options.ConnectionString);
        await con.OpenAsync(ct);
        return con;
    }

    private static SqlCommand Cmd(SqlConnection con, string sql,
        (string Name, object? Value)[] p)
    {
        var cmd = new SqlCommand(sql, con);
        foreach (var (name, value) in p)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
}
