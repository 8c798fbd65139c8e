using Erp.Tcmb;
using Calsalor.Blazor;
using Microsoft.Extensions.Logging;
using TcmbKur.Core;
using TcmbKur.Core.Data;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Mail;

namespace TcmbKur.App.Services;

/// <summary>
/// Kur e-postası gönderimi (SMTP). İçerik <see cref="KurReportBuilder"/>'da, gönderim
/// <see cref="IEmailSender"/> ile yapılır; her teslimat <see cref="KurArsivRepository"/>
/// üzerinden İşlem Kayıtları'na düşülür.
/// </summary>
public sealed class KurMailService : IKurMailci
{
    private readonly IEmailSender _sender;
    private readonly IKurAyarSaglayici _ayarlar;
    private readonly KurArsivRepository _arsiv;
    private readonly ILogger<KurMailService> _log;

    public KurMailService(IEmailSender sender, IKurAyarSaglayici ayarlar, KurArsivRepository arsiv, ILogger<KurMailService> log)
    {
        _sender = sender;
        _ayarlar = ayarlar;
        _arsiv = arsiv;
        _log = log;
    }

    /// <summary>
    /// Bir kur çalışmasının sonucunu ayarlardaki alıcı listesine gönderir. E-posta kapalıysa,
    /// yalnız hata bildirimi istenip çalışma başarılıysa ya da aynı hata zaten bildirildiyse
    /// (<see cref="TekrarHataMi"/>) gönderilmez.
    /// </summary>
    public async Task<(string Durum, string? Hata)> GonderAsync(KurCalismaSonucu sonuc, CancellationToken ct)
    {
        var ayarlar = _ayarlar.Oku();
        if (!ayarlar.MailAktif)
        {
            return ("Kapalı", null);
        }

        // Successful runs are dropped here, before the recipient check, so an empty recipient list
        // is only reported when a mail would really go out.
        if (ayarlar.MailYalnizHata && sonuc.Basarili)
        {
            return ("Atlandı", null);
        }

        if (string.IsNullOrWhiteSpace(ayarlar.MailAlicilar))
        {
            return ("Hata", "Alıcı listesi boş (Ayarlar → E-posta).");
        }

        // The duplicate check comes last because it reads the archive, and it is reached only once
        // every settings check has passed.
        if (TekrarHataMi(sonuc))
        {
            _log.LogInformation(
                "Kur e-postası atlandı: {Hedef:dd.MM.yyyy} için aynı hata zaten bildirildi",
                sonuc.Istek.HedefTarih);
            return ("Atlandı", null);
        }

        return await GonderCoreAsync(sonuc, ayarlar, ayarlar.MailAlicilar, ct);
    }

    /// <summary>
    /// Otomatik çalışmaların hata e-postalarının tekrarını eler: aynı hedef tarih için aynı
    /// hata zaten bildirildiyse e-posta atlanır. Denetim okuması başarısız olursa e-posta
    /// yine gönderilir. Başarılı çalışmalar, otomat dışı tetikler ve kimliksiz çalışmalar
    /// etkilenmez.
    /// </summary>
    private bool TekrarHataMi(KurCalismaSonucu s)
    {
        // Only failed automatic runs that have a run id are checked for duplicates; manual runs
        // and successful runs always reach the send.
        if (s.Basarili || s.Istek.Tetik != KurCalismaTetik.Zamanli || s.CalismaId == Guid.Empty)
        {
            return false;
        }

        try
        {
            return _arsiv.HataBildirildi(s.Istek.HedefTarih, s.Ozet.Hata, s.CalismaId);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Önceki hata e-postası denetlenemedi; e-posta gönderiliyor");
            // A failed read counts as "not yet reported". A read error can therefore send the same
            // alert twice, but it never suppresses one.
            return false;
        }
    }

    /// <summary>
    /// Bülten Gönderim → E-posta: arşivdeki belirli günün bültenini verilen alıcılara
    /// (boşsa ayarlardaki listeye) her zaman gönderir. Konu ve ekler
    /// <see cref="KurReportBuilder"/> ile otomatik teslimattaki gibi oluşturulur.
    /// </summary>
    public async Task<(string Durum, string? Hata)> BultenGonderAsync(
        DateOnly bultenTarihi, string? alicilar, string? kullanici, CancellationToken ct)
    {
        var ayarlar = _ayarlar.Oku();
        // Explicit recipients replace the settings list; a whitespace-only value falls back to the
        // settings list.
        var to = !string.IsNullOrWhiteSpace(alicilar) ? alicilar! : ayarlar.MailAlicilar;
        if (string.IsNullOrWhiteSpace(to))
        {
            return ("Hata", "Alıcı listesi boş.");
        }

        var bulten = _arsiv.BultenGetir(bultenTarihi);
        if (bulten is null)
        {
            return ("Hata", $"{bultenTarihi:dd.MM.yyyy} bülteni arşivde yok.");
        }

        // Only the codes selected in settings are kept, divided per unit when BirimeBol is on, so
        // the attachments follow the same settings as the regular delivery.
        var yazilacaklar = bulten.Kurlar
            .Where(k => ayarlar.KodSecili(k.Kod))
            .Select(k => ayarlar.BirimeBol ? k.BirimeBol() : k)
            .ToList();

        // Nothing is written on a resend, so only the row count is filled and every other counter
        // stays zero.
        var ozet = new KurCalismaOzet(
            bulten.Tarih,
            bulten.BultenNo,
            null,
            yazilacaklar.Count,
            0,
            0,
            0,
            0,
            Array.Empty<Uyari>(),
            null,
            null,
            0);

        // The target date is the bulletin date plus one day; a 14.03 bulletin gives 15.03 in the
        // subject and "tcmb-kurlar-20250315"-style file names.
        var istek = new KurCalismaIstegi(bultenTarihi.AddDays(1), KurCalismaTetik.Elle, kullanici);
        // Guid.Empty marks this as a run-less send, so the mail log stores a null run id.
        var sonuc = new KurCalismaSonucu(
            CalismaId: Guid.Empty,
            Istek: istek,
            Ozet: ozet,
            Bulten: bulten,
            YazilanKurlar: yazilacaklar,
            Durum: "Kapalı",
            Hata: null);

        return await GonderCoreAsync(sonuc, ayarlar, to, ct);
    }

    /// <summary>Ayarlar formundaki SMTP profiliyle test e-postası; hata fırlatır.</summary>
    public static Task TestGonderAsync(SmtpProfile profil, string alici, CancellationToken ct)
        => MailKitEmailSender.SendAsync(
            new EmailMessage(alici, "TcmbKur — test e-postası", "<p>Bu bir <b>TcmbKur</b> SMTP test e-postasıdır. Ayarlar doğru çalışıyor.</p>"),
            profil, ct);

    private async Task<(string Durum, string? Hata)> GonderCoreAsync(
        KurCalismaSonucu sonuc, KurAyarlari ayarlar, string to, CancellationToken ct)
    {
        var konu = KurReportBuilder.Konu(ayarlar.MailKonu, sonuc.Istek.HedefTarih, sonuc.Bulten);
        var eklenti = new List<EmailAttachment>();
        var tarihDosya = sonuc.Istek.HedefTarih.ToString("yyyyMMdd");

        // Attachments are added only when there are rows; an empty result sends the HTML body
        // alone.
        if (ayarlar.MailEkExcel && sonuc.YazilanKurlar.Count > 0)
        {
            var (baslik, satirlar) = KurReportBuilder.Tablo(sonuc);
            eklenti.Add(new EmailAttachment(
                $"tcmb-kurlar-{tarihDosya}.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ExcelYazici.Yaz("Kurlar", baslik, satirlar)));
        }

        if (ayarlar.MailEkCsv && sonuc.YazilanKurlar.Count > 0)
        {
            eklenti.Add(new EmailAttachment(
                $"tcmb-kurlar-{tarihDosya}.csv",
                "text/csv",
                KurReportBuilder.Csv(sonuc)));
        }

        var mesaj = new EmailMessage(to, konu, KurReportBuilder.Html(sonuc), eklenti);

        try
        {
            await _sender.SendAsync(mesaj, ct);
            // A delivered mail stays delivered even when its log row cannot be written.
            try
            {
                _arsiv.MailKaydet(
                    sonuc.CalismaId == Guid.Empty ? null : sonuc.CalismaId,
                    to, konu, "Gönderildi", null);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Gönderilen kur e-postası kaydedilemedi: {To}", to);
            }
            _log.LogInformation("Kur e-postası gönderildi: {To} · {Konu}", to, konu);
            return ("Gönderildi", null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _arsiv.MailKaydet(
                sonuc.CalismaId == Guid.Empty ? null : sonuc.CalismaId,
                to, konu, "Hata", ex.Message);
            _log.LogError(ex, "Kur e-postası gönderilemedi: {To}", to);
            return ("Hata", ex.Message);
        }
    }
}
