/*
 * Reads and trims the application log table for the log page. GetPaged and Say share Suzgec, which
 * builds a WHERE clause and its parameter list from the optional filters. As a result, the listed
 * rows and their count agree for the same level and date arguments; Say takes no search text.
 * Temizle and TumunuTemizle delete rows and return the count reported by the SQL helper's Execute.
 */
using System.Text;
using TcmbKur.Core.Data;

namespace TcmbKur.App.Logging;

/// <summary>Günlük sayfası okuyucusu: filtreli/sayfalı listeleme, sayma, temizleme.</summary>
public sealed class AppLogRepository
{
    private readonly SqlHelper _sql;

    public AppLogRepository(SqlHelper sql) => _sql = sql;

    public IReadOnlyList<AppLogEntry> GetPaged(string? level, string? search, DateTime? basUtc, DateTime? bitUtc,
        int skip, int take)
    {
        var (where, pars) = Suzgec(level, search, basUtc, bitUtc);
        pars.Add(("@skip", skip));
        pars.Add(("@take", take));
        // Rows come newest first by Id, and OFFSET/FETCH needs this ORDER BY. For example, skip 50
        // and take 25 return the 51st to 75th newest rows.
        var sql = "SELECT Id, TimestampUtc, Level, Message, Exception\n" +
                  "FROM dbo.TCMBKUR_AppLog\n" + where + "\n" +
                  "ORDER BY Id DESC\n" +
                  "OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        return _sql.Query(sql, Map, pars.ToArray());
    }

    public int Say(DateTime? basUtc, DateTime? bitUtc, string? level = null)
    {
        var (where, pars) = Suzgec(level, null, basUtc, bitUtc);
        return _sql.Query("SELECT COUNT(*) FROM dbo.TCMBKUR_AppLog " + where,
                r => r.GetInt32(0), pars.ToArray())
            .FirstOrDefault();
    }

    /// <summary>Retention için: <paramref name="oncesiUtc"/>'dan eski satırları sil, silinen adet.</summary>
    public int Temizle(DateTime oncesiUtc) => _sql.Execute(
        "DELETE FROM dbo.TCMBKUR_AppLog WHERE TimestampUtc < @once",
        ("@once", oncesiUtc));

    public int TumunuTemizle() => _sql.Execute("DELETE FROM dbo.TCMBKUR_AppLog");

    private static (string Where, List<(string, object?)> Pars) Suzgec(string? level, string? search,
        DateTime? basUtc, DateTime? bitUtc)
    {
        // WHERE 1=1 lets every filter append with AND; with no filters it matches all rows.
        var where = new StringBuilder("WHERE 1=1");
        var pars = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(level))
        {
            where.Append(" AND Level = @level");
            pars.Add(("@level", level));
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            where.Append(" AND (Message LIKE @s OR Exception LIKE @s)");
            // The search text is wrapped in % for a substring match on the message or the
            // exception. A % or _ typed by the user keeps its LIKE meaning.
            pars.Add(("@s", "%" + search + "%"));
        }
        if (basUtc is not null) { where.Append(" AND TimestampUtc >= @bas"); pars.Add(("@bas", basUtc.Value)); }
        // The date range is half-open: the start is inclusive and the end is exclusive.
        if (bitUtc is not null) { where.Append(" AND TimestampUtc < @bit");  pars.Add(("@bit", bitUtc.Value)); }
        return (where.ToString(), pars);
    }

    /// <summary>
    /// A NULL message maps to an empty string, while a NULL exception stays null.
    /// </summary>
    private static AppLogEntry Map(System.Data.IDataRecord r) => new(
        r.GetInt64(0),
        r.GetDateTime(1),
        r.GetString(2),
        r.IsDBNull(3) ? "" : r.GetString(3),
        r.IsDBNull(4) ? null : r.GetString(4));
}

/// <summary>Günlük tablosu satırı (liste modeli).</summary>
public sealed record AppLogEntry(long Id, DateTime TimestampUtc, string Level, string Message, string? Exception);
