using System;

namespace TcmbKur.Core.Data;

/// <summary>
/// Logo veritabanında bir hesaba <c>db_owner</c> rolünü veren T-SQL metnini üretir.
/// Yalnız metin kurar, hiçbir komutu çalıştırmaz.
/// </summary>
public static class LogoYetkiSql
{
    /// <summary>Bağlantı dizesinde kullanıcı yoksa kullanılan özne.</summary>
    public const string SistemHesabi = @"NT AUTHORITY\SYSTEM";

    /// <summary>T-SQL köşeli ayraçlı tanımlayıcı kaçışı: iç <c>]</c> iki <c>]]</c> yapar.</summary>
    public static string Kimlik(string ad) => (ad ?? string.Empty).Replace("]", "]]");

    /// <summary>T-SQL N'...' metin kaçışı: iç <c>'</c> iki <c>''</c> yapar.</summary>
    public static string Metin(string ad) => (ad ?? string.Empty).Replace("'", "''");

    /// <summary>
    /// Verilen veritabanında hesabın kullanıcısını (yoksa) yaratıp <c>db_owner</c>
    /// rolüne ekleyen T-SQL'i üretir. Veritabanı adımları tek bir EXEC('...') içindedir.
    ///
    /// Login aşaması yalnız <paramref name="windowsLogin"/> doğruyken üretilir ve
    /// EXEC('...') dışında kalır: Windows login'i yoksa yaratılır.
    /// </summary>
    public static string Uret(string veritabani, string asil, bool windowsLogin)
    {
        // The database name sits inside [...] within EXEC('...'), so it is bracket-escaped first
        // and then quote-escaped; doing it in the other order would double a quote that the
        // bracket step never touches.
        var vt = Metin(Kimlik(veritabani));
        var ad = Kimlik(asil);
        // The principal name is compared as N''...'' inside the EXEC string, so quotes are doubled
        // twice: a name O'Neil becomes O''''Neil in the output and O'Neil once SQL Server runs the
        // EXEC.
        var asilExec = Metin(Metin(asil)); // EXEC('...') içindeki N''...'': tırnaklar iki kez kaçışlanır
        // The name inside brackets also sits within EXEC('...'), so after bracket escaping any
        // quote is doubled once more.
        var adExec = Metin(ad);

        // The login step stays outside EXEC because it runs on the server, before USE switches the
        // database.
        var loginAsamasi = windowsLogin
            ? $"IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'{Metin(asil)}')\n" +
              $"    CREATE LOGIN [{ad}] FROM WINDOWS;\n"
            : string.Empty;

        // The database steps run inside EXEC because USE inside EXEC only changes the database for
        // that batch, so the caller's connection keeps its own database.
        return loginAsamasi +
               $"EXEC('USE [{vt}]; " +
               $"IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N''{asilExec}'') " +
               $"CREATE USER [{adExec}] FOR LOGIN [{adExec}]; " +
               $"ALTER ROLE db_owner ADD MEMBER [{adExec}];');";
    }

    /// <summary>
    /// Bağlantı dizesindeki SQL Server kullanıcısı için üretir; kullanıcı yoksa
    /// <see cref="SistemHesabi"/> için Windows login aşamasıyla birlikte üretir.
    /// </summary>
    public static string UretBaglantiya(string veritabani, string baglantiDizesi)
    {
        // An unparsable connection string yields an empty user and so falls through to the system
        // account branch.
        var (_, _, userId) = SqlBaglanti.Coz(baglantiDizesi);
        return string.IsNullOrWhiteSpace(userId)
            ? Uret(veritabani, SistemHesabi, true)
            : Uret(veritabani, userId, false);
    }
}
