/*
 * Connects the agent updater package to TcmbKur by building agent options for the TCMBKUR product
 * and registering singleton adapters before handing off to AddAjanGuncelleyici. Agent settings go
 * to IConfigStore, secrets to ISecretProtector, and the manual API key and automatic registration
 * to ErpLicKapisi. Proxy settings come from RuntimeSettings. KurulumKaydi turns the license gate's
 * flags into one registration result and applies a fixed order of precedence.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Erp.Ajan;
using Erp.Ajan.Ayarlar;
using Erp.Ajan.Guncelleme;
using Erp.Ajan.Lisans;
using Erp.Ajan.Veri;
using Erp.Platform;
using Microsoft.Extensions.DependencyInjection;
using TcmbKur.App.Lisans;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Net;
using TcmbKur.Core.Security;

namespace TcmbKur.App.Guncelleme;

/// <summary>
/// Ajan paketini TcmbKur'a bağlayan uyarlayıcılar.
/// </summary>
public static class AjanUyarlayicilari
{
    /// <summary>
    /// This is the only tree segment given to MakineDurumYolu.AgacAltinda, together with the
    /// product code, to locate the updater folder.
    /// </summary>
    public const string KokKlasorAdi = "ErpUpdate";

    /// <summary>Güncelleyici bileşenleri için makine düzeyindeki yerel klasör.</summary>
    public static string GuncelleyiciKlasoru() =>
        MakineDurumYolu.AgacAltinda(new[] { KokKlasorAdi }, "TCMBKUR");

    /// <summary>
    /// Ajan seçenekleri. Onay tablosu TCMBKUR önekiyle kurulur; güncelleyici lisans yolları kapalıdır.
    /// </summary>
    public static AjanSecenekleri Secenekler() => new()
    {
        UrunKodu = "TCMBKUR",
        UrunAdi = "TcmbKur",
        ServisAdi = (OperatingSystem.IsWindows() ? Setup.ServisAciklamasi.KendiServisAdi() : null) ?? "ERP TcmbKur",
        TabloOneki = "TCMBKUR",
        GuncelleyiciKlasoru = GuncelleyiciKlasoru(),
        GuncelleyiciLisansYollari = false,
    };

    /// <summary>
    /// Ajan güncelleyicisini TcmbKur uyarlayıcılarıyla birlikte tekil servisler olarak kaydeder.
    /// </summary>
    public static IServiceCollection AddTcmbGuncelleyici(this IServiceCollection services, string baglantiDizesi,
                                                        bool hazir, AjanSecenekleri? secenekler = null)
    {
        // The connection string is fixed when the service is registered, and every consumer shares
        // this one instance.
        services.AddSingleton<IAjanBaglanti>(new SabitBaglanti(baglantiDizesi));
        services.AddSingleton<IAyarDeposu, AyarDeposu>();
        services.AddSingleton<ISirKoruyucu, SirKoruyucu>();
        services.AddSingleton<IAjanKurulumKaydi, KurulumKaydi>();
        services.AddSingleton<IGuncelleyiciElleAnahtar, EskiApiAnahtari>();
        services.AddSingleton<IGuncelleyiciEkAlanlar, VekilDevri>();

        // When the caller passes no options, Secenekler() supplies the TCMBKUR defaults, including
        // the service name, which falls back to "ERP TcmbKur" off Windows or when no own service
        // name is found; hazir is passed through unchanged.
        return services.AddAjanGuncelleyici(secenekler ?? Secenekler(), hazir);
    }

    /// <summary>Ajanın ayarlarını TcmbKur'un IConfigStore'u üzerinden okur ve yazar.</summary>
    internal sealed class AyarDeposu : IAyarDeposu
    {
        /// <summary>
        /// The store is synchronous, so each method below wraps its result in a completed task and
        /// does not consult the cancellation token.
        /// </summary>
        private readonly IConfigStore depo;
        public AyarDeposu(IConfigStore depo) => this.depo = depo;

        public Task<string?> OkuAsync(string anahtar, CancellationToken ct = default)
            => Task.FromResult(depo.Get(anahtar));

        /// <summary>
        /// Protected reads and writes use the store's protected accessors, kept apart from the
        /// plain Get and Set paths.
        /// </summary>
        public Task<string?> KorunmusOkuAsync(string anahtar, CancellationToken ct = default)
            => Task.FromResult(depo.GetProtected(anahtar));

        public Task YazAsync(string anahtar, string? deger, CancellationToken ct = default)
        {
            depo.Set(anahtar, deger);
            return Task.CompletedTask;
        }

        public Task KorunmusYazAsync(string anahtar, string? korunmusDeger, CancellationToken ct = default)
        {
            depo.SetProtected(anahtar, korunmusDeger);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The store's dictionary is returned as the nullable read-only interface the agent
        /// contract expects.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>?> TumuAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyDictionary<string, string>?>(depo.GetAll());
    }

    /// <summary>Sırları ISecretProtector ile korur; çözülemeyen değer için null döner.</summary>
    internal sealed class SirKoruyucu : ISirKoruyucu
    {
        private readonly ISecretProtector koruyucu;
        public SirKoruyucu(ISecretProtector koruyucu) => this.koruyucu = koruyucu;

        public string Koru(string duz) => koruyucu.Protect(duz);

        public string? Coz(string korunmus)
        {
            // Decoding uses the purpose "Erp.Ajan", and a Bozuk result becomes null, so callers
            // see an unreadable secret as absent instead of catching an exception.
            SirCozum cozum = koruyucu.Coz(korunmus, "Erp.Ajan");
            return cozum.Bozuk ? null : cozum.Deger;
        }
    }

    /// <summary>
    /// Elle girilmiş API anahtarını lisans kapısından çözer.
    /// </summary>
    internal sealed class EskiApiAnahtari : IGuncelleyiciElleAnahtar
    {
        private readonly ErpLicKapisi lisans;
        public EskiApiAnahtari(ErpLicKapisi lisans) => this.lisans = lisans;

        /// <summary>
        /// The gate's synchronous result is wrapped in a ValueTask, and the token is not used.
        /// </summary>
        public ValueTask<string?> AnahtarAsync(CancellationToken ct)
            => new(lisans.ElleApiKeyCoz());
    }

    /// <summary>Güncelleyici isteklerine vekil sunucu ayarını ek alan olarak ekler.</summary>
    internal sealed class VekilDevri : IGuncelleyiciEkAlanlar
    {
        private readonly RuntimeSettings ayarlar;
        public VekilDevri(RuntimeSettings ayarlar) => this.ayarlar = ayarlar;

        /// <summary>
        /// Proxy settings are read again on every call, so a changed setting shows up in the next
        /// request's "Vekil" field.
        /// </summary>
        public JsonObject Alanlar() => new() { ["Vekil"] = GuncellemeVekilDevri.Devret(VekilSunucu.Oku(ayarlar)) };
    }

    /// <summary>
    /// Otomatik lisans kaydını ErpLicKapisi üzerinden yürütür ve sonucunu ajanın kayıt sonucuna çevirir.
    /// </summary>
    public sealed class KurulumKaydi : IAjanKurulumKaydi
    {
        private readonly ErpLicKapisi lisans;

        public KurulumKaydi(ErpLicKapisi lisans) => this.lisans = lisans;

        /// <summary>UI'ın tetiklememiş olsa bile gerekçeyi gösterebilmesi için kapının son sonucu.</summary>
        public OtomatikKayitSonucu Son => Cevir(lisans.OtomatikKayitGerekli, lisans.OtomatikApiAnahtariIptal,
            lisans.OtomatikApiAnahtari, lisans.SonKayit is not null, false);

        public async Task<OtomatikKayitSonucu> KayitOlAsync(CancellationToken ct = default)
        {
            // When registration is not required, the method returns Kapali without contacting the
            // gate.
            if (!lisans.OtomatikKayitGerekli)
            {
                return OtomatikKayitSonucu.Kapali;
            }
            // When the offline state is already valid, no registration attempt is made; the
            // current state is reported through Son, with unreachable treated as false.
            if (lisans.CevrimdisiGecerli)
            {
                return Son;
            }
            try
            {
                await lisans.KayitOlAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // İptal edilmeyen her başarısızlık kapının durumundan üretilen sonuca çevrilir.
            }
            // The gate's state is read again after the attempt, so a failed attempt is reported
            // through SonKayitDenemesiBasarisiz.
            return Cevir(lisans.OtomatikKayitGerekli, lisans.OtomatikApiAnahtariIptal, lisans.OtomatikApiAnahtari,
                lisans.SonKayit is not null, lisans.SonKayitDenemesiBasarisiz);
        }

        /// <summary>Kapının durumunu ajanın kayıt sonucuna çevirir.</summary>
        public static OtomatikKayitSonucu Cevir(bool gerekli, bool iptal, string? anahtar, bool kayitVar, bool ulasilamadi)
        {
            // The checks below run in order of precedence: not required, then revoked, then key
            // present, then unreachable, then a record exists.
            if (!gerekli)
            {
                return OtomatikKayitSonucu.Kapali;
            }
            if (iptal)
            {
                return OtomatikKayitSonucu.Uyarla(OtomatikKayitDurumu.Iptal);
            }
            // A key wins over a failed attempt; for example, required=true, iptal=false,
            // anahtar="k" and ulasilamadi=true gives Hazir carrying "k".
            if (!string.IsNullOrEmpty(anahtar))
            {
                return OtomatikKayitSonucu.Uyarla(OtomatikKayitDurumu.Hazir, anahtar);
            }
            if (ulasilamadi)
            {
                return OtomatikKayitSonucu.Uyarla(OtomatikKayitDurumu.Ulasilamadi);
            }
            // With no key and no failed attempt, an existing record gives Bekliyor and no record
            // gives Bilinmiyor.
            return OtomatikKayitSonucu.Uyarla(kayitVar ? OtomatikKayitDurumu.Bekliyor : OtomatikKayitDurumu.Bilinmiyor);
        }
    }
}
