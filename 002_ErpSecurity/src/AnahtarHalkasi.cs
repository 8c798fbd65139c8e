/*
 * Resolves a per-product key directory under the machine-wide common application data folder and
 * prepares it. On Windows, it narrows the directory's ACL and can copy key-*.xml files once from
 * an older per-user location. It then registers ASP.NET Core Data Protection to persist keys
 * there, using machine-scoped DPAPI on Windows. Kur resolves the path with Coz and hands it to
 * HazirlaVeKur. HazirlaVeKur runs Hazirla (create, AclDaralt, then EskiHalkayiTasi into
 * EskidenKopyala) before KurDizinde. No in-memory state is shared; coordination happens only
 * through the directory and its marker file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Erp.Security;

/// <summary>
/// Windows servisi olarak çalışan ürünlerde DataProtection anahtar halkasını
/// (kök anahtar = DPAPI/LocalMachine) makinede kalıcı bir konumda tutar:
/// <c>{ProgramData}\{Alan}\{urun}\keys</c>. Böylece ürün yeniden kurulsa da
/// aynı makinede korunan veriler çözülebilir kalır.
/// </summary>
/// <remarks>
/// Aynı dizini kullanan her çağıran bu API'den (Kur/HazirlaVeKur/KurDizinde) geçmeli.
/// Dizini yalnız hazırlamak için <see cref="Hazirla"/>, hazırlanmış dizine kayıt için
/// <see cref="KurDizinde"/> kullanılır.
/// </remarks>
public static class AnahtarHalkasi
{
    /// <summary>Varsayılan üst klasör.</summary>
    public const string VarsayilanAlan = "ERP";

    /// <summary>
    /// Default leaf folder that Coz uses when klasor is null or whitespace.
    /// </summary>
    public const string VarsayilanKlasor = "keys";

    /// <summary>Eski kişisel halkaya bakıldıktan sonra hedef dizine konulan işaret dosyası.</summary>
    public const string KopyaIzi = ".eski-halka-kopyalandi";

    /// <summary>Ürün anahtar dizinini çözer: <c>{ProgramData}\{Alan}\{urun}\keys</c>.</summary>
    public static string Coz(string programData, string urun, string? alan = null, string? klasor = null)
    {
        // A blank root or product name throws, while blank alan and klasor fall back to the
        // defaults instead.
        if (string.IsNullOrWhiteSpace(programData))
        {
            throw new ArgumentException("ProgramData kökü boş olamaz.", nameof(programData));
        }

        if (string.IsNullOrWhiteSpace(urun))
        {
            throw new ArgumentException("Ürün adı boş olamaz.", nameof(urun));
        }

        // Every part is trimmed before combining. For example, Coz(@"C:\ProgramData", " Stok ")
        // yields C:\ProgramData\ERP\Stok\keys.
        return Path.Combine(
            programData.Trim(),
            string.IsNullOrWhiteSpace(alan) ? VarsayilanAlan : alan.Trim(),
            urun.Trim(),
            string.IsNullOrWhiteSpace(klasor) ? VarsayilanKlasor : klasor.Trim());
    }

    /// <summary>Eski kişisel konum: <c>{LocalAppData}\ASP.NET\DataProtection-Keys</c>; LocalAppData çözülemezse null.</summary>
    public static string? EskiKonum()
    {
        // An unresolvable folder comes back blank, and null is returned so the caller skips
        // copying instead of combining a rootless path.
        var yerel = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(yerel) ? null : Path.Combine(yerel, "ASP.NET", "DataProtection-Keys");
    }

    /// <summary>
    /// Eski kişisel halkanın kopyalanmasına yalnız servis kimliğiyle
    /// (LocalSystem/LocalService/NetworkService) çalışılıyorsa izin verilir.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool KopyaUygunKimlik(SecurityIdentifier? sid) =>
        sid is not null
        && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || sid.IsWellKnown(WellKnownSidType.LocalServiceSid)
            || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid));

    /// <summary>
    /// Geçerli kimlik bir servis kimliğiyse eski konumlardaki anahtarları (verilmemişse
    /// <see cref="EskiKonum"/>) hedef dizine kopyalar; hatalar yalnız bildirilir.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void EskiHalkayiTasi(string hedef, IEnumerable<string>? eskiKonumlar, Action<string>? not)
    {
        try
        {
            using var kimlik = WindowsIdentity.GetCurrent();
            // For a non-service account it returns before EskidenKopyala runs, so no marker is
            // written and a later run under a service account can still copy.
            if (!KopyaUygunKimlik(kimlik.User))
            {
                if (not is not null)
                {
                    not($"Eski halka kopyalanmadı: {kimlik.Name} servis hesabı değil (kişisel halka taşınmaz).");
                }

                return;
            }

            // Blank entries are dropped. If none remain, the default per-user location is tried,
            // and if that is null nothing is copied and no marker is written.
            var kaynaklar = eskiKonumlar?.Where(k => !string.IsNullOrWhiteSpace(k)).ToArray();
            if (kaynaklar is null || kaynaklar.Length == 0)
            {
                var yerel = EskiKonum();
                if (yerel is null)
                {
                    return;
                }

                kaynaklar = [yerel];
            }

            EskidenKopyala(hedef, kaynaklar, not);
        }
        catch (Exception ex)
        {
            if (not is not null)
            {
                not($"Eski halka kopyası atlandı: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Kaynaklardan <c>key-*.xml</c> dosyası bulunan ilk halkadaki dosyaları <paramref name="hedef"/>e
    /// <em>kopyalar</em> (taşımaz); hedefte bulunan dosyanın üzerine yazılmaz. Kopyalanan dosya sayısını döndürür.
    /// </summary>
    /// <remarks>
    /// Sonunda işaret dosyası yazılır; işaret varsa hiçbir şey yapılmaz ve 0 döner.
    /// </remarks>
    public static int EskidenKopyala(string hedef, IEnumerable<string> kaynaklar, Action<string>? not = null)
    {
        // The target is created first so the marker check and later writes have a directory to
        // use.
        Directory.CreateDirectory(hedef);
        var izi = Path.Combine(hedef, KopyaIzi);
        // Once the marker exists, the copy never runs again for this target, even if new keys
        // later appear in a source.
        if (File.Exists(izi))
        {
            return 0;
        }

        var kopyalanan = 0;
        foreach (var kaynak in kaynaklar)
        {
            // Missing or blank sources are skipped and the search moves on to the next one.
            if (string.IsNullOrWhiteSpace(kaynak) || !Directory.Exists(kaynak))
            {
                continue;
            }

            // Only top-level files matching key-*.xml count. A source without them is not treated
            // as the ring.
            var dosyalar = Directory.GetFiles(kaynak, "key-*.xml");
            if (dosyalar.Length == 0)
            {
                continue;
            }

            foreach (var eski in dosyalar)
            {
                var yeni = Path.Combine(hedef, Path.GetFileName(eski));
                // Existing target files are kept and not counted. For example, with 3 source keys
                // of which 1 is already in the target, the method returns 2.
                if (File.Exists(yeni))
                {
                    continue;
                }

                try
                {
                    // With overwrite false, a file that appears after the check makes Copy throw.
                    // That failure is reported and the loop continues with the next file.
                    File.Copy(eski, yeni, overwrite: false);
                    kopyalanan++;
                }
                catch (Exception ex)
                {
                    if (not is not null)
                    {
                        not($"Eski anahtar kopyalanamadı ({Path.GetFileName(eski)}): {ex.Message}");
                    }
                }
            }

            if (not is not null)
            {
                not($"Eski halkadan {kopyalanan} anahtar kopyalandı: {kaynak} → {hedef}.");
            }

            // The first source that has key files ends the search, even if every copy from it
            // failed.
            break; // ilk dolu halka yeterli
        }

        // Hiç anahtar kopyalanmasa da işaret konur; bir daha bakılmaz.
        File.WriteAllText(izi, DateTimeOffset.Now.ToString("O"));
        return kopyalanan;
    }

    /// <summary>
    /// Anahtar dizininin ACL'sini daraltır: miras kesilir, Administrators ve SYSTEM tam denetim,
    /// verilen servis kimlikleri ve (yönetici değilse) geçerli hesap değiştirme izni alır.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void AclDaralt(string dizin, Action<string>? not, string[] servisKimlikleri)
    {
        try
        {
            var bilgi = new DirectoryInfo(dizin);
            var denetim = bilgi.GetAccessControl();
            // Turning on protection with preserveInheritance false drops the inherited rules. The
            // loop below then removes the explicit ones, leaving an empty rule set to rebuild.
            denetim.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            foreach (FileSystemAccessRule kural in denetim.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                _ = denetim.RemoveAccessRule(kural);
            }

            // Container and object inheritance make subfolders and key files written later pick up
            // these rules.
            const FileSystemRights hak = FileSystemRights.FullControl;
            const InheritanceFlags miras = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            denetim.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                hak, miras, PropagationFlags.None, AccessControlType.Allow));
            denetim.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                hak, miras, PropagationFlags.None, AccessControlType.Allow));

            // Service identities get Modify rather than FullControl, so they can write keys but
            // cannot change the ACL. A malformed SID string throws in the constructor; it is
            // reported and the remaining entries are still applied.
            foreach (var servisSid in servisKimlikleri)
            {
                if (string.IsNullOrWhiteSpace(servisSid))
                {
                    continue;
                }

                try
                {
                    denetim.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(servisSid.Trim()),
                        FileSystemRights.Modify, miras, PropagationFlags.None, AccessControlType.Allow));
                }
                catch (Exception ex)
                {
                    if (not is not null)
                    {
                        not($"Servis kimliği ACL'ye eklenemedi ({servisSid}): {ex.Message}");
                    }
                }
            }

            using var kimlik = WindowsIdentity.GetCurrent();
            var sid = kimlik.User;
            // The current account is added only if it is neither LocalSystem nor in the
            // Administrators group. A null Groups list counts as not being an administrator.
            if (sid is not null
                && !sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
                && !(kimlik.Groups?.Contains(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)) ?? false))
            {
                // Yönetici olmayan bir hesapla çalışılıyorsa o hesap da halkaya yazabilmeli.
                denetim.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify, miras, PropagationFlags.None, AccessControlType.Allow));
                if (not is not null)
                {
                    not($"Anahtar halkası ACL'sine servis kimliği eklendi: {kimlik.Name}.");
                }
            }

            // Nothing takes effect until this call, so an exception anywhere earlier leaves the
            // directory's existing ACL untouched.
            bilgi.SetAccessControl(denetim);
        }
        catch (Exception ex)
        {
            if (not is not null)
            {
                not($"Anahtar halkası ACL'si daraltılamadı ({dizin}): {ex.Message} — klasörü elle Administrators + SYSTEM'e sınırlayın.");
            }
        }
    }

    /// <summary>
    /// ACL + kalıcılık + veri koruma kaydı: ProgramData\ERP\{urun}\keys
    /// (Windows'ta LocalMachine+DPAPI).
    /// </summary>
    public static IDataProtectionBuilder Kur(
        IServiceCollection services,
        string urun,
        string? alan = null,
        Action<string>? not = null,
        string? uygulamaAdi = null,
        bool eskiHalkayiTasi = false,
        IEnumerable<string>? eskiKonumlar = null,
        params string[] servisKimlikleri)
    {
        // An unresolvable common application data folder throws here rather than falling back to a
        // per-user location.
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(programData))
        {
            throw new InvalidOperationException(
                "ProgramData klasörü çözülemedi; DataProtection anahtar halkası için kalıcı yer yok.");
        }

        // The leaf folder is always the default here because Kur has no klasor parameter.
        return HazirlaVeKur(services, Coz(programData, urun, alan), uygulamaAdi, not, eskiHalkayiTasi, eskiKonumlar, servisKimlikleri);
    }

    /// <summary>
    /// Dizini oluşturur; Windows'ta ACL'sini daraltır ve istenirse eski halkayı kopyalar.
    /// Kırpılmış dizin yolunu döndürür.
    /// </summary>
    public static string Hazirla(
        string keyDirectory,
        Action<string>? not = null,
        bool eskiHalkayiTasi = false,
        IEnumerable<string>? eskiKonumlar = null,
        params string[] servisKimlikleri)
    {
        if (string.IsNullOrWhiteSpace(keyDirectory))
        {
            throw new ArgumentException("Anahtar dizini boş olamaz.", nameof(keyDirectory));
        }

        var dizin = keyDirectory.Trim();
        try
        {
            // A creation failure is rethrown with the path and the original exception attached as
            // the inner exception.
            _ = Directory.CreateDirectory(dizin);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Anahtar halkası dizini oluşturulamadı: {dizin}. " +
                "Servis kimliğinin (LocalSystem/LocalService) bu klasöre yazma izni olmalı. " +
                $"({ex.Message})", ex);
        }

        // ACL narrowing and the old-ring copy run only on Windows, and the ACL is set before any
        // key is copied in. On other systems the method only creates the directory.
        if (OperatingSystem.IsWindows())
        {
            AclDaralt(dizin, not, servisKimlikleri);
            if (eskiHalkayiTasi)
            {
                EskiHalkayiTasi(dizin, eskiKonumlar, not);
            }
        }

        // The trimmed path is returned so KurDizinde registers the same directory that was created
        // and secured.
        return dizin;
    }

    /// <summary><see cref="Hazirla"/> ardından <see cref="KurDizinde"/>.</summary>
    public static IDataProtectionBuilder HazirlaVeKur(
        IServiceCollection services,
        string keyDirectory,
        string? uygulamaAdi = null,
        Action<string>? not = null,
        bool eskiHalkayiTasi = false,
        IEnumerable<string>? eskiKonumlar = null,
        params string[] servisKimlikleri) =>
        KurDizinde(
            services,
            Hazirla(keyDirectory, not, eskiHalkayiTasi, eskiKonumlar, servisKimlikleri),
            uygulamaAdi);

    /// <summary>
    /// Registers Data Protection on an already prepared directory without touching its ACL or
    /// copying keys. Creating the directory again is harmless if it already exists. The application
    /// name is set only when non-blank; otherwise the builder keeps its default.
    /// </summary>
    public static IDataProtectionBuilder KurDizinde(
        IServiceCollection services,
        string keyDirectory,
        string? uygulamaAdi = null)
    {
        if (string.IsNullOrWhiteSpace(keyDirectory))
        {
            throw new ArgumentException("Anahtar dizini boş olamaz.", nameof(keyDirectory));
        }

        Directory.CreateDirectory(keyDirectory);

        var builder = services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(keyDirectory));

        if (!string.IsNullOrWhiteSpace(uygulamaAdi))
        {
            _ = builder.SetApplicationName(uygulamaAdi);
        }

        if (OperatingSystem.IsWindows())
        {
            // Kök anahtar DPAPI (LocalMachine): servis yeniden kurulsa da
            // aynı makinede anahtarlar çözülebilir kalır.
            _ = builder.ProtectKeysWithDpapi(protectToLocalMachine: true);
        }

        return builder;
    }
}
