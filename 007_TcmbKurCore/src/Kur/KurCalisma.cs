using Erp.Tcmb;
using TcmbKur.Core.Logo;

namespace TcmbKur.Core.Kur;

/// <summary>Bir kur çalışmasının isteği: hedef tarih, tetik ve başlatan kullanıcı.</summary>
public sealed record KurCalismaIstegi(DateOnly HedefTarih, KurCalismaTetik Tetik, string? Kullanici);

/// <summary>
/// Çalışmanın özeti. <see cref="Hata"/> null ise çalışma başarılıdır; <see cref="Tani"/> boş
/// güncellemenin nedenidir.
/// </summary>
public sealed record KurCalismaOzet(
    DateOnly? BultenTarihi,
    string? BultenNo,
    string? KaynakUrl,
    int KurSayisi,
    int FirmaSayisi,
    int Eklenen,
    int Guncellenen,
    int Atlanan,
    IReadOnlyList<Uyari> Uyarilar,
    string? Hata,
    KurTaniTuru? Tani,
    int Tamamlanan);

/// <summary>
/// Çalışmanın sonucu. <see cref="Durum"/> ve <see cref="Hata"/> e-posta teslimatının durumu ve hatasıdır.
/// <see cref="CalismaId"/> Guid.Empty ise sonuç bir çalışmaya bağlı değildir (arşivden yeniden gönderim).
/// </summary>
public sealed record KurCalismaSonucu(
    Guid CalismaId,
    KurCalismaIstegi Istek,
    KurCalismaOzet Ozet,
    TcmbBulletin? Bulten,
    IReadOnlyList<TcmbRate> YazilanKurlar,
    string Durum,
    string? Hata)
{
    public bool Basarili => Ozet.Hata is null;

    /// <summary>"Kapalı", "Atlandı", "Hata" ya da "Gönderildi".</summary>
    public string MailDurumu => Durum;
}

/// <summary>
/// Günlük Logo kur kontrolünün sonucu. Durum: "Tam", "Eksik" ya da "Hata".
/// </summary>
public sealed record KurKontrolSonucu(
    DateTime BaslangicUtc,
    DateOnly HedefTarih,
    string Durum,
    LogoKontrolSonucu Logo,
    string MailDurumu,
    string? Hata)
{
    public bool Tam => Durum == "Tam";

    /// <summary>Arşive yazılan kısa özet: hata, ya da eksik kurları olan tablolar.</summary>
    public string? Ozet => Hata ?? (Logo.Tam ? null : string.Join("\n",
        Logo.Tablolar.Where(t => !t.Tam).Select(t => $"{t.Ad} ({t.Tablo}): eksik {string.Join(",", t.Eksik)}")));
}
