/*
 * Stores settings as rows of dbo.TCMBKUR_Config keyed by [Key], with a plain Value column and a
 * ProtectedValue column. Set and SetProtected both upsert through a MERGE that writes one column
 * and clears the other, so a key holds either a plain or a protected value, never both. Each
 * method is one SqlHelper call on its own connection.
 */
using TcmbKur.Core;

namespace TcmbKur.Core.Data.Config;

public sealed class ConfigStore : IConfigStore
{
    private readonly SqlHelper _sql;

    public ConfigStore(SqlHelper sql)
    {
        _sql = sql;
    }

    /// <summary>
    /// Returns null both when no row exists and when the row's Value is NULL, for example after
    /// SetProtected on that key.
    /// </summary>
    public string? Get(string key) =>
        _sql.ExecuteScalar<string>(
            "SELECT Value FROM dbo.TCMBKUR_Config WHERE [Key] = @k", ("@k", key));

    public string? GetProtected(string key) =>
        _sql.ExecuteScalar<string>(
            "SELECT ProtectedValue FROM dbo.TCMBKUR_Config WHERE [Key] = @k", ("@k", key));

    public void Set(string key, string? value)
    {
        _sql.Execute(
            @"MERGE dbo.TCMBKUR_Config AS target
USING (SELECT @k AS [Key]) AS src ON target.[Key] = src.[Key]
WHEN MATCHED THEN
    UPDATE SET Value = @v, ProtectedValue = NULL, UpdatedUtc = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT ([Key], Value, ProtectedValue, UpdatedUtc) VALUES (@k, @v, NULL, SYSUTCDATETIME());",
            ("@k", key), ("@v", value));
    }

    public void SetProtected(string key, string? protectedValue)
    {
        _sql.Execute(
            @"MERGE dbo.TCMBKUR_Config AS target
USING (SELECT @k AS [Key]) AS src ON target.[Key] = src.[Key]
WHEN MATCHED THEN
    UPDATE SET Value = NULL, ProtectedValue = @pv, UpdatedUtc = SYSUTCDATETIME()
WHEN NOT MATCHED THEN
    INSERT ([Key], Value, ProtectedValue, UpdatedUtc) VALUES (@k, NULL, @pv, SYSUTCDATETIME());",
            ("@k", key), ("@pv", protectedValue));
    }

    /// <summary>
    /// Returns the number of rows removed, which is 0 when the key is absent.
    /// </summary>
    public int Delete(string key) =>
        _sql.Execute("DELETE FROM dbo.TCMBKUR_Config WHERE [Key] = @k", ("@k", key));

    /// <summary>
    /// Reads only the Value column, so keys stored with SetProtected show up here with a null
    /// value.
    /// </summary>
    public Dictionary<string, string?> GetAll() =>
        _sql.Query(
                "SELECT [Key], Value FROM dbo.TCMBKUR_Config",
                r => (Key: r.GetString(0), Value: r.IsDBNull(1) ? null : r.GetString(1)))
            .ToDictionary(x => x.Key, x => x.Value);
}
