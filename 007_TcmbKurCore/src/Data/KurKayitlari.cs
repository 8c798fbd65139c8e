using TcmbKur.Core.Logo;

namespace TcmbKur.Core.Data;

/// <summary>Arşivdeki bir kur çalışması (İşlem Kayıtları).</summary>
/// <param name="Tetik">KurCalismaTetik adı: "Zamanli", "Elle", "Aralik".</param>
/// <param name="DurumAyrinti">"Suruyor", "GeriAlindi", KurTaniTuru adı, "Hata" ya da başarılıysa "Tamam".</param>
/// <param name="MailDurumu">"Kapalı", "Atlandı", "Hata" ya da "Gönderildi".</param>
/// <param name="Uyarilar">Uyarı metinleri, satır satır.</param>
public sealed record KurCalismaKaydi(
    Guid Id,
    DateTime BaslangicUtc,
    DateTime? BitisUtc,
    string? Tetik,
    string? Kullanici,
    string? DurumAyrinti,
    DateOnly HedefTarih,
    DateOnly? BultenTarihi,
    string? BultenNo,
    string? KaynakUrl,
    int KurSayisi,
    int FirmaSayisi,
    int Eklenen,
    int Guncellenen,
    int Atlanan,
    int Tamamlanan,
    string MailDurumu,
    string? MailHata,
    bool GeriAlindi,
    DateTime? GeriAlindiUtc,
    string? GeriAlanKullanici,
    string? GeriAlmaNotu,
    string? Hata,
    string? Uyarilar);

/// <summary>Arşivlenmiş bültenin bir kur satırı.</summary>
public sealed record KurSatirKaydi(
    DateOnly BultenTarihi,
    string Kod,
    string Ad,
    int Birim,
    decimal DovizAlis,
    decimal DovizSatis,
    decimal EfektifAlis,
    decimal EfektifSatis,
    decimal CaprazUsd);

/// <summary>Arşivdeki bir günlük kontrol. Durum: "Tam", "Eksik" ya da "Hata".</summary>
public sealed record KurKontrolKaydi(
    DateTime BaslangicUtc,
    DateOnly HedefTarih,
    string Durum,
    int EksikSayisi,
    string MailDurumu,
    string? Ozet);

/// <summary>
/// Logo geçmişine (denetim izi) işlenebilecek, arşivdeki bir Logo yazımı: yazımın kendisi, yazıldığı an
/// ve yazan; geri alındıysa geri alma anı ve yapan.
/// </summary>
public sealed record KurDefterAdayi(
    Guid CalismaId,
    DateTime AnUtc,
    string? Kullanici,
    LogoYazimKaydi Yazim,
    DateTime? GeriAlindiUtc,
    string? GeriAlanKullanici);
