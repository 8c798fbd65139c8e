using System.Net;
using Microsoft.AspNetCore.Http;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Auth;

/// <summary>
/// Sunucunun kendisinden admin hesabını kurtarma.
/// - Yol: <c>/kurtarma</c> (anonim) → CSRF korumalı <c>POST /auth/kurtarma</c> ucu.
///   Hesap AppUserRepository.Insert/UpdatePassword üzerinden oluşturulur ya da sıfırlanır.
/// - Yalnız doğrudan loopback (127.0.0.1/::1) bağlantısından kullanılır; ters vekil
///   iletilme izi taşıyan bağlantılar yerel sayılmaz.
/// - Her kurtarma Serilog Warning düzeyinde günlüğe yazılır.
/// </summary>
public static class Kurtarma
{
    public const string Yol = "/kurtarma";
    public const string UcYolu = "/auth/kurtarma";
    public const string VarsayilanKullanici = "admin";
    public const string VarsayilanParola = "admin";
    public const int EnAzParolaUzunlugu = 8;

    /// <summary>
    /// Bağlantının doğrudan yerelden (ters vekil izi olmadan) gelip gelmediğine karar verir.
    /// IPv4'e eşlenmiş IPv6 adresleri önce IPv4'e çevrilir.
    /// </summary>
    public static bool YerelMi(IPAddress? adres, string? iletilmeIzi = null)
    {
        // Any forwarding header makes the request non-local, even on a loopback socket. A reverse
        // proxy on the same machine would otherwise pass as local.
        if (!string.IsNullOrWhiteSpace(iletilmeIzi)) return false;
        if (adres is null) return false;
        if (adres.IsIPv4MappedToIPv6) adres = adres.MapToIPv4();
        return IPAddress.IsLoopback(adres);
    }

    /// <summary>
    /// Ters vekil başlıklarından (X-Forwarded-For, X-Forwarded-Host, Forwarded) ilk dolu olanın
    /// değerini döner; hiçbiri yoksa <c>null</c>.
    /// </summary>
    public static string? IletilmeIzi(IHeaderDictionary? basliklar)
    {
        if (basliklar is null) return null;
        // Headers are checked in this order. Whitespace-only values count as absent.
        foreach (var ad in new[] { "X-Forwarded-For", "X-Forwarded-Host", "Forwarded" })
        {
            var deger = basliklar[ad].ToString();
            if (!string.IsNullOrWhiteSpace(deger)) return deger;
        }
        return null;
    }

    /// <summary>Bir hata koduyla döner — <c>null</c> = geçerli (boş değil, uzunluk 8+, tekrarla eşleşir).</summary>
    public static string? ParolaSorunu(string? parola, string? tekrar)
    {
        // Null and "" both give "bos". Because the length is checked first, a short password that
        // also mismatches reports "kisa".
        if (string.IsNullOrEmpty(parola)) return "bos";
        if (parola.Length < EnAzParolaUzunlugu) return "kisa";
        if (parola != tekrar) return "eslesmiyor";
        return null;
    }

    public static string KullaniciAdi(string? ham)
    {
        var k = (ham ?? "").Trim();
        // Empty input gives VarsayilanKullanici.
        return k.Length == 0 ? VarsayilanKullanici : k;
    }

    /// <summary>
    /// Hesap yoksa Admin rolüyle oluşturur; varsa parolayı değiştirir, hesabı etkinleştirir,
    /// Admin yapar, başarısız giriş sayacını sıfırlayıp kilidi kaldırır. Kullanıcıya gösterilecek iletiyi döndürür.
    /// </summary>
    public static string Uygula(AppUserRepository users, string kullanici, string parola)
    {
        var hash = PasswordHasher.Hash(parola);
        var mevcut = users.GetByUsername(kullanici);
        if (mevcut == null)
        {
            // FailedLoginCount, LockedUntilUtc and LastLoginUtc keep their defaults. No password
            // change is forced.
            users.Insert(new TcmbKur.Core.Domain.AppUser
            {
                Id = Guid.NewGuid(),
                Username = kullanici,
                PasswordHash = hash,
                Role = "Admin",
                IsActive = true,
                MustChangePassword = false,
                CreatedUtc = DateTime.UtcNow,
            });
            return "“" + kullanici + "” hesabı Admin yetkisiyle oluşturuldu. Artık giriş yapabilirsiniz.";
        }

        // These are four separate statements. An exception stops the remaining steps, and the
        // endpoint logs it.
        users.UpdatePassword(mevcut.Id, hash, false);
        users.SetActive(mevcut.Id, true);
        users.SetRole(mevcut.Id, "Admin");
        // Clears the failure count and lock. It also sets LastLoginUtc, so IlkGirisMi returns
        // false from then on.
        users.RecordSuccessfulLogin(mevcut.Id);
        return "“" + kullanici + "” hesabının parolası sıfırlandı, kilidi açıldı ve Admin yetkisi verildi. Artık giriş yapabilirsiniz.";
    }

    /// <summary>
    /// Tek kullanıcı varsayılan admin ise, parola değişimi bekliyorsa ve hiç giriş yapılmamışsa
    /// ilk kurulum sayılır. Veritabanı hatasında <c>false</c> döner.
    /// </summary>
    public static bool IlkGirisMi(AppUserRepository users)
    {
        try
        {
            // First setup requires exactly one account, and it must be the case-insensitive
            // "admin".
            if (users.Count() != 1) return false;
            var u = users.GetByUsername(VarsayilanKullanici);
            return u is not null
                && u.MustChangePassword
                && u.LastLoginUtc == null;
        }
        catch
        {
            // Any exception, including a missing table, gives false.
            return false;
        }
    }
}
