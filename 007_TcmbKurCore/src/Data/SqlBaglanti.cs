using System;
using Microsoft.Data.SqlClient;

namespace TcmbKur.Core.Data;

/// <summary>SQL Server bağlantı-dizgesi kurucu ve çözücü (<see cref="SqlConnectionStringBuilder"/> ile).</summary>
public static class SqlBaglanti
{
    /// <summary>
    /// Bağlantı dizgesi kurar. Kullanıcı boşsa Windows kimlik doğrulaması, doluysa
    /// SQL Server kullanıcısı ve parolası kullanılır.
    /// </summary>
    public static string Olustur(string sunucu, string veritabani = null, string kullanici = null, string parola = null, int zamanAsimiSn = 15)
    {
        // TrustServerCertificate is always set, so the server certificate is accepted without
        // chain validation on every connection built here.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = (sunucu ?? string.Empty).Trim(),
            TrustServerCertificate = true,
            ConnectTimeout = zamanAsimiSn
        };
        // A blank database name leaves Initial Catalog unset, so the login's default database is
        // used.
        if (!string.IsNullOrWhiteSpace(veritabani))
            b.InitialCatalog = veritabani.Trim();

        // Whitespace-only user names count as empty and select Windows authentication.
        if (string.IsNullOrWhiteSpace(kullanici))
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.IntegratedSecurity = false;
            b.UserID = kullanici.Trim();
            // A null password becomes an empty one; the password is not trimmed, unlike the user
            // name.
            b.Password = parola ?? string.Empty;
        }
        return b.ConnectionString;
    }

    /// <summary>Dizgedeki veritabanını (Initial Catalog) değiştirir; ayrıştırılamazsa özgün dizgeyi döndürür.</summary>
    public static string VeritabaniDegistir(string baglantiDizesi, string veritabani)
    {
        try
        {
            // Every other key, including the password, is carried over unchanged; only the catalog
            // is replaced.
            return new SqlConnectionStringBuilder(baglantiDizesi) { InitialCatalog = veritabani }
                .ConnectionString;
        }
        catch (ArgumentException) { return baglantiDizesi; }
    }

    /// <summary>Dizgenin parola alanı dolu mu?</summary>
    public static bool ParolaVarMi(string baglantiDizesi)
    {
        // A null or blank string counts as having no password and never reaches the parser.
        if (string.IsNullOrWhiteSpace(baglantiDizesi)) return false;
        try { return !string.IsNullOrEmpty(new SqlConnectionStringBuilder(baglantiDizesi).Password); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Dizge log/deneme dökümü için: parola alanı maskeli. Ayrıştırılamazsa özgün dizge değil sabit bildirim döner — parola dizgenin içinde olabileceği için ayrıştırılamayan girdi AYNEN dökülmez.</summary>
    public static string Maskele(string baglantiDizesi)
    {
        if (string.IsNullOrWhiteSpace(baglantiDizesi)) return string.Empty;
        try
        {
            var b = new SqlConnectionStringBuilder(baglantiDizesi);
            // The mask is applied only when a password is present, so a string without one comes
            // back as normalised by the builder.
            if (!string.IsNullOrEmpty(b.Password)) b.Password = "***";
            return b.ConnectionString;
        }
        catch (ArgumentException) { return "(çözümlenemeyen bağlantı dizesi)"; }
    }

    /// <summary>Dizgeden (sunucu, veritabanı, kullanıcı) çeker; ayrıştırılamazsa boşlar.</summary>
    public static (string sunucu, string veritabani, string kullanici) Coz(string baglantiDizesi)
    {
        try
        {
            var b = new SqlConnectionStringBuilder(baglantiDizesi ?? string.Empty);
            // Missing fields come back as empty strings, never null, so callers can test with
            // IsNullOrWhiteSpace alone.
            return (b.DataSource ?? "", b.InitialCatalog ?? "", b.UserID ?? "");
        }
        catch (ArgumentException) { return ("", "", ""); }
    }
}
