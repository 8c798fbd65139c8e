using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Services;

/// <summary>
/// TABLEID sabitini Logo defter adaylarından öğrenip sabit deposuna kaydeden uygulama servisi.
///
/// Güvenlik kapısı: yalnız <c>Logo:TabloIdOgrenme = true</c> iken etkindir — varsayılan
/// KAPALI. Kapalıyken öğrenme, kaydetme ve unutma istisna atar; kayıt listesi boş döner.
/// </summary>
public sealed class LogoTabloIdOgrenmeService
{
    /// <summary>Config anahtarı (bool) — "true" iken öğrenme açık. Varsayılan yok = kapalı.</summary>
    public const string AnahtarAcik = "Logo:TabloIdOgrenme";

    private readonly IKurAyarSaglayici _ayarlar;
    private readonly LogoOkuyucuFactory _okuyucuFactory;
    private readonly LogoTabloIdDeposu _depo;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _cfg;
    private readonly Microsoft.Extensions.Logging.ILogger<LogoTabloIdOgrenmeService> _log;

    public LogoTabloIdOgrenmeService(
        IKurAyarSaglayici ayarlar, LogoOkuyucuFactory okuyucuFactory, LogoTabloIdDeposu depo,
        Microsoft.Extensions.Configuration.IConfiguration cfg,
        Microsoft.Extensions.Logging.ILogger<LogoTabloIdOgrenmeService> log)
    {
        _ayarlar = ayarlar;
        _okuyucuFactory = okuyucuFactory;
        _depo = depo;
        _cfg = cfg;
        _log = log;
    }

    /// <summary>Etkin mi — config <see cref="AnahtarAcik"/> = true? (varsayılan false)</summary>
    public bool Acik => Okunan(_cfg);

    /// <summary>Anahtarı config'ten okur.</summary>
    public static bool Okunan(Microsoft.Extensions.Configuration.IConfiguration cfg)
        => bool.TryParse(cfg[AnahtarAcik], out var b) && b;

    /// <summary>
    /// Logo defter adaylarını okuyup TABLEID'yi öğrenir. Logo bağlantı ayarında hata varsa
    /// ya da öğrenme kapalıysa <see cref="System.InvalidOperationException"/>.
    /// </summary>
    public async Task<LogoTabloIdOgrenmeSonucu> OgrenAsync(string tablo, int lref,
        DateTime baslangic, CancellationToken ct = default)
    {
        // The switch is checked first, so a disabled service never reads settings or opens a Logo
        // connection.
        KapaliysaDur();
        var ayarlar = _ayarlar.Oku();
        // A connection-settings error becomes the exception message, and no connection is
        // attempted with that connection string.
        if (ayarlar.LogoConnHatasi is { } hata)
            throw new System.InvalidOperationException(hata);

        var aday = await _okuyucuFactory(ayarlar.LogoConnectionString)
            .DefterAdaylariAsync(tablo, lref, ct);
        var sonuc = LogoTabloIdOgrenme.Ogren(tablo, lref, baslangic, aday, System.DateTimeOffset.Now);
        // The candidate count and the comma-joined ids are logged with the outcome, so a learned
        // or rejected TABLEID can be traced afterwards.
        _log.LogInformation("TABLEID öğren: {Tablo} LREF {Lref} başlangıç {Bas:o} → {Durum} " +
            "(aday {Aday}: {Idler})",
            tablo, lref, baslangic, sonuc.Durum, sonuc.Adaylar.Count,
            string.Join(",", sonuc.Adaylar.Select(x => x.TabloId)));
        return sonuc;
    }

    /// <summary>Öğrenilen (veya elle doğrulanmış) TABLEID'yi depoya yazar.</summary>
    public void Kaydet(LogoTabloIdKaniti kanit)
    {
        // Saving is refused while disabled, even though Kayitlar would then only show an empty
        // list.
        KapaliysaDur();
        _depo.Kaydet(kanit);
        _log.LogInformation("TABLEID kaydedildi: {Tablo} = {Id} (defter sıra {Sira}, LREF {Lref})",
            kanit.Tablo, kanit.TabloId, kanit.DefterSira, kanit.Lref);
    }

    /// <summary>Kayıtlı TABLEID'ler (Ayarlar ekranı gösterimi). Kapalıysa boş — bilgi geçilmez.</summary>
    public IReadOnlyDictionary<string, LogoTabloIdKaniti> Kayitlar()
        => Acik ? _depo.Oku() : new Dictionary<string, LogoTabloIdKaniti>();

    /// <summary>Kayıtlı TABLEID'ler tablo → kimlik (okuyucu, yazıcı ve geçmiş tamamlama). Kapalıysa boş.</summary>
    public IReadOnlyDictionary<string, int> Harita()
        => Acik ? _depo.Harita() : new Dictionary<string, int>();

    /// <summary><paramref name="tablo"/>'nun kaydını depodan siler. Kapalıysa istisna.</summary>
    public bool Unut(string tablo)
    {
        KapaliysaDur();
        var ok = _depo.Unut(tablo);
        // Only a removal that found a record is logged; an unknown table returns false without
        // logging.
        if (ok) _log.LogInformation("TABLEID unutuldu: {Tablo}", tablo);
        return ok;
    }

    private void KapaliysaDur()
    {
        // Acik re-reads config on every call and parses it with bool.TryParse: a missing key or
        // values like "1" or "yes" keep it off, and "true" in any letter case turns it on.
        if (!Acik)
            throw new System.InvalidOperationException(
                "TABLEID öğrenme kapalı (" + AnahtarAcik + ").");
    }
}
