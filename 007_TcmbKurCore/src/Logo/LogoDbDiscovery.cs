using Microsoft.Data.SqlClient;

namespace TcmbKur.Core.Logo;

/// <summary>
/// Sunucudaki veritabanlari arasinda Logo firma-bilgileri tablosunu iceren adaylari bulur.
/// Veritabani adina degil, veritabaninin icerigine bakar.
///
/// KESFEDILEN TABLO: [DB].dbo.L_CAPIFIRM (Logo'nun firma-bilgileri tablosu; satir basina
/// bir firma; NR = Logo firma numarasi).
/// </summary>
public static class LogoDbDiscovery
{
    /// <summary>
    /// master uzerinden erisilebilen cevrimici kullanici veritabanlarini listeler. Her birinde
    /// dbo.L_CAPIFIRM varsa, NR > 0 olan firma sayisi ve LG_EXCHANGE_### tablo sayisi ile
    /// aday olarak dondurur. Sorgusu basarisiz olan veritabani aday sayilmaz.
    /// </summary>
    public static async Task<IReadOnlyList<LogoDbAdayi>> BulAsync(string connectionString, CancellationToken ct)
    {
        // The connection is always pointed at master, whatever catalog the given string names,
        // with a 10-second connect timeout.
        var mb = new SqlConnectionStringBuilder(connectionString)
        {
            InitialCatalog = "master", ConnectTimeout = 10,
        };
        await using var con = new SqlConnection(mb.ConnectionString);
        await con.OpenAsync(ct);

        var dbler = new List<string>();
        // database_id > 4 skips the system databases, state = 0 keeps only online ones, and
        // HAS_DBACCESS drops those this login cannot open.
        await using (var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 "
            + "AND HAS_DBACCESS(name) = 1 ORDER BY name", con))
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
        {
            while (await rd.ReadAsync(ct)) dbler.Add(rd.GetString(0));
        }

        var adaylar = new List<LogoDbAdayi>();
        foreach (var db in dbler)
        {
            ct.ThrowIfCancellationRequested();
            // Escapes any ']' in the name by doubling it, so a database name holding ']' still
            // forms one bracketed identifier in the query text.
            var k = "[" + db.Replace("]", "]]") + "]";
            // Sonuc: L_CAPIFIRM yoksa -1; varsa NR > 0 firma sayisi ve LG_EXCHANGE_### tablo sayisi.
            await using var cmd = new SqlCommand(
                "IF OBJECT_ID(@tablo) IS NULL SELECT -1, 0 ELSE "
                + $"SELECT (SELECT COUNT(*) FROM {k}.dbo.L_CAPIFIRM WHERE NR > 0), "
                + $"(SELECT COUNT(*) FROM {k}.sys.tables WHERE name LIKE 'LG[_]EXCHANGE[_][0-9][0-9][0-9]')", con)
            { CommandTimeout = 10 };
            // OBJECT_ID gets the three-part name as a parameter, so the existence check runs
            // inside the target database without switching the connection.
            cmd.Parameters.AddWithValue("@tablo", k + ".dbo.L_CAPIFIRM");
            try
            {
                await using var rd = await cmd.ExecuteReaderAsync(ct);
                if (await rd.ReadAsync(ct))
                {
                    var toplam = rd.GetInt32(0);
                    // A -1 in the first column means L_CAPIFIRM is absent, so that database is not
                    // added; zero companies still counts as a candidate.
                    if (toplam >= 0) adaylar.Add(new LogoDbAdayi(db, toplam, rd.GetInt32(1)));
                }
            }
            catch (SqlException) { /* bu veritabaninin tablosu yok/okunamiyor: aday degil */ }
        }
        return adaylar;
    }
}

/// <summary>Logo defter okumadan uretilen defter satirlarinin sonucu.</summary>
public sealed record LogoDefterSonucu(int Yazilan, int Atlanan, IReadOnlyList<string> Uyarilar)
{
    public static readonly LogoDefterSonucu Bos = new(0, 0, Array.Empty<string>());
}
