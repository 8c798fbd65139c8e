/*
 * Checks whether the rates for a target day are present in the configured company rate tables and,
 * when enabled, imports the missing ones and checks again. CalistirAsync reads the settings and
 * checks readiness through KurHazirlik. It takes the expected codes from the settings or from the
 * fetched bulletin, and runs the check through a writer built by LogoWriterFactory. Any failure
 * other than the caller's cancellation becomes a "Hata" result instead of an exception. Archiving
 * and mail therefore still happen, and the mail status MailAsync returns is stored with the
 * archived result.
 */
using System.Net;
using System.Text;
using Erp.Tcmb;
using Microsoft.Extensions.Logging;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;

namespace TcmbKur.Core.Kur;

/// <summary>
/// Günlük kur kontrolü: hedef günün kurları Logo tablolarında var mı. Eksik varsa ve
/// <c>Kontrol.EksikseCek</c> açıksa eksikler bir kur çalışmasıyla çekilip yeniden denetlenir;
/// sonuç arşive yazılır ve e-postayla bildirilir.
/// </summary>
public sealed class KurKontrolService
{
    private readonly IKurAyarSaglayici _ayarlar;
    private readonly ITcmbClient _tcmb;
    private readonly LogoWriterFactory _logo;
    private readonly IKurArsiv _arsiv;
    private readonly KurImportService _import;
    private readonly IEmailSender _posta;
    private readonly IMailDefteri _defter;
    private readonly ILogger<KurKontrolService> _log;

    public KurKontrolService(IKurAyarSaglayici ayarlar, ITcmbClient tcmb, LogoWriterFactory logo, IKurArsiv arsiv,
        KurImportService import, IEmailSender posta, IMailDefteri defter, ILogger<KurKontrolService> log)
    {
        _ayarlar = ayarlar;
        _tcmb = tcmb;
        _logo = logo;
        _arsiv = arsiv;
        _import = import;
        _posta = posta;
        _defter = defter;
        _log = log;
    }

    public async Task<KurKontrolSonucu> CalistirAsync(DateOnly hedef, string? kullanici, CancellationToken ct = default)
    {
        var baslangic = DateTime.UtcNow;
        // Settings are read once, and this one snapshot drives the check, the import decision and
        // the mail.
        var a = _ayarlar.Oku();
        string durum;
        string? hata = null;
        LogoKontrolSonucu logo;
        try
        {
            var hazirlik = KurHazirlik.Degerlendir(a);
            if (!hazirlik.Hazir)
                throw new InvalidOperationException(hazirlik.Neden);
            var kodlar = await KodlarAsync(a, hedef, ct);
            logo = await DenetleAsync(a, kodlar, hedef, ct);
            if (!logo.Tam && a.KontrolEksikseCek)
            {
                // Eksikler bir kur çalışmasıyla çekilir; çekilemezse neden uyarı olarak eklenir.
                string? cekimHatasi;
                try
                {
                    // Only the exact user string "zamanlayıcı" marks a scheduled run; any other
                    // value, including null, counts as manual.
                    var tetik = kullanici == "zamanlayıcı" ? KurCalismaTetik.Zamanli : KurCalismaTetik.Elle;
                    // The import's own error summary, or an InvalidOperationException it throws,
                    // becomes the warning text; other exceptions fall through to the outer catch.
                    var s = await _import.CalistirAsync(new KurCalismaIstegi(hedef, tetik, kullanici), ct);
                    cekimHatasi = s.Ozet.Hata;
                }
                catch (InvalidOperationException ex)
                {
                    cekimHatasi = ex.Message;
                }
                // The check is repeated with the same codes, so the result shows what the tables
                // actually hold after the import, even a partial one.
                logo = await DenetleAsync(a, kodlar, hedef, ct);
                if (cekimHatasi is not null)
                    logo = logo with { Uyarilar = [.. logo.Uyarilar, new Uyari($"Eksik kurlar çekilemedi: {cekimHatasi}")] };
            }
            durum = logo.Tam ? "Tam" : "Eksik";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller's token propagates with no archive or mail; an
            // OperationCanceledException from any other source is handled as an error below.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Kur kontrolü yapılamadı ({Hedef:dd.MM.yyyy})", hedef);
            durum = "Hata";
            hata = ex.Message;
            // An empty check result keeps the result's Logo field non-null, so the HTML and the
            // archive still work.
            logo = new LogoKontrolSonucu(hedef, [], []);
        }

        // Mail is decided on a provisional result whose mail field is a "Kapalı" placeholder. The
        // final result is then rebuilt with the real mail status, so only that one is archived.
        var mail = await MailAsync(a, new KurKontrolSonucu(baslangic, hedef, durum, logo, "Kapalı", hata), ct);
        var sonuc = new KurKontrolSonucu(baslangic, hedef, durum, logo, mail, hata);
        _arsiv.KontrolKaydet(sonuc);
        return sonuc;
    }

    private Task<LogoKontrolSonucu> DenetleAsync(KurAyarlari a, IReadOnlyList<string> kodlar, DateOnly hedef,
        CancellationToken ct) =>
        _logo(a.LogoConnectionString).KontrolAsync(hedef, kodlar, a.FirmaNolari, a.DailyYaz, ct);

    /// <summary>Beklenen kodlar: seçim boşsa hedef günün bültenindeki, aktarımın yazdığı (XDR dışı) kodlar.</summary>
    private async Task<IReadOnlyList<string>> KodlarAsync(KurAyarlari a, DateOnly hedef, CancellationToken ct)
    {
        if (a.Kodlar.Count > 0)
            return a.Kodlar;
        // With BultenAyniGun set, the bulletin is requested for the day after the target (target
        // 10.03 asks for 11.03), passing LookbackDays. A null result throws, and CalistirAsync
        // turns that into "Hata".
        var b = await _tcmb.FetchForTargetAsync(a.BultenAyniGun ? hedef.AddDays(1) : hedef, a.LookbackDays, ct)
                ?? throw new InvalidOperationException(
                    $"{hedef:dd.MM.yyyy} için TCMB bülteni bulunamadı; beklenen kurlar bilinmiyor.");
        return b.Bulten.Kurlar.Where(k => a.KodSecili(k.Kod)).Select(k => k.Kod).ToList();
    }

    /// <summary>Kontrol raporu: e-posta kapalıysa "Kapalı", yalnız eksikte bildirim istenip tamsa "Atlandı".</summary>
    private async Task<string> MailAsync(KurAyarlari a, KurKontrolSonucu s, CancellationToken ct)
    {
        if (!a.MailAktif)
            return "Kapalı";
        // "Atlandı" is returned only when mail is wanted just for incomplete results and this
        // result is complete.
        if (a.KontrolYalnizEksik && s.Tam)
            return "Atlandı";
        // With no recipients nothing is sent and nothing goes into the mail book.
        if (string.IsNullOrWhiteSpace(a.MailAlicilar))
            return "Hata";

        // Subject suffix: complete gives "tam"; incomplete without an error gives the missing
        // count, e.g. "3 eksik kur"; otherwise "hata".
        var konu = $"TCMB kur kontrolü — {s.HedefTarih:dd.MM.yyyy}: " +
                   (s.Tam ? "tam" : s.Hata is null ? $"{s.Logo.EksikSayisi} eksik kur" : "hata");
        try
        {
            await _posta.SendAsync(new EmailMessage(a.MailAlicilar, konu, Html(s)), ct);
            _defter.MailKaydet(null, a.MailAlicilar, konu, "Gönderildi", null);
            return "Gönderildi";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Kontrol e-postası gönderilemedi: {To}", a.MailAlicilar);
            // A failure writing the mail book is logged only at debug level, so the send failure
            // still ends as "Hata".
            try { _defter.MailKaydet(null, a.MailAlicilar, konu, "Hata", ex.Message); }
            catch (Exception kayit) { _log.LogDebug(kayit, "E-posta defterine yazılamadı"); }
            return "Hata";
        }
    }

    private static string Html(KurKontrolSonucu s)
    {
        // Every text value from settings, the database or exceptions is HTML-encoded, with null as
        // empty; FirmNr is an int and is inserted directly.
        static string E(string? m) => WebUtility.HtmlEncode(m ?? "");
        var sb = new StringBuilder();
        sb.Append($"<p><b>{s.HedefTarih:dd.MM.yyyy}</b> günü için Logo kur kontrolü: <b>{E(s.Durum)}</b></p>");
        if (s.Hata is not null)
            sb.Append($"<p>{E(s.Hata)}</p>");
        // Error results carry no tables, so their mail has only the status line and the message.
        if (s.Logo.Tablolar.Count > 0)
        {
            sb.Append("<table border=\"1\" cellpadding=\"4\" style=\"border-collapse:collapse\">")
              .Append("<tr><th>Firma</th><th>Tablo</th><th>Eksik</th></tr>");
            // A complete table shows a dash; otherwise its missing codes are joined with commas.
            foreach (var t in s.Logo.Tablolar)
                sb.Append($"<tr><td>{t.FirmNr} {E(t.Ad)}</td><td>{E(t.Tablo)}</td>")
                  .Append($"<td>{(t.Tam ? "—" : E(string.Join(", ", t.Eksik)))}</td></tr>");
            sb.Append("</table>");
        }
        // Only warnings returned by Uyari.MusteriyeGidenler appear in the mail.
        foreach (var u in Uyari.MusteriyeGidenler(s.Logo.Uyarilar))
            sb.Append($"<p>{E(u.Metin)}</p>");
        return sb.ToString();
    }
}
