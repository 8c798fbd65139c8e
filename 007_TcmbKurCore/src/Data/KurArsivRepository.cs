using System.Data;
using Erp.Tcmb;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;

namespace TcmbKur.Core.Data;

/// <summary>
/// Kur arşivi: çalışmalar, bültenler ve kur satırları, Logo yazımları (önceki değerleriyle),
/// e-posta defteri ve günlük kontroller. Tablolar Schema.sql'dedir.
/// </summary>
public sealed class KurArsivRepository : IKurArsiv, IMailDefteri
{
    /// <summary>
    /// CalismaOku reads these by position, so any added or reordered column must be matched there.
    /// </summary>
    private const string CalismaKolonlari =
        "Id, BaslangicUtc, BitisUtc, Tetik, Kullanici, DurumAyrinti, HedefTarih, BultenTarihi, BultenNo, KaynakUrl, " +
        "KurSayisi, FirmaSayisi, Eklenen, Guncellenen, Atlanan, Tamamlanan, MailDurumu, MailHata, " +
        "GeriAlindi, GeriAlindiUtc, GeriAlanKullanici, GeriAlmaNotu, Hata, Uyarilar";

    /// <summary>
    /// YazimOku reads these by offset. DefterAdaylari prefixes each with "y." and puts five run
    /// columns before them.
    /// </summary>
    private const string YazimKolonlari =
        "FirmNr, Tablo, Islem, LogoRef, DateInt, CrType, Kod, Rates1, Rates2, Rates3, Rates4, " +
        "OncekiRates1, OncekiRates2, OncekiRates3, OncekiRates4, OncekiEdate, OncekiApprove, OncekiApproveDate";

    /// <summary>
    /// SatirOku reads these by position.
    /// </summary>
    private const string SatirKolonlari =
        "BultenTarihi, Kod, Ad, Birim, DovizAlis, DovizSatis, EfektifAlis, EfektifSatis, CaprazUsd";

    private readonly SqlHelper _sql;

    public KurArsivRepository(SqlHelper sql)
    {
        _sql = sql;
    }

    // ---- IKurArsiv

    public Guid CalismaBaslat(KurCalismaIstegi istek)
    {
        var id = Guid.NewGuid();
        // A run starts as 'Suruyor'. Counting and cleanup treat it as running until CalismaBitir
        // or GeriAlindiIsaretle changes that state. Mail status stays 'Kapalı' until MailDurumu
        // sets it.
        _sql.Execute(
            @"INSERT INTO dbo.TCMBKUR_KurCalisma (Id, BaslangicUtc, Tetik, Kullanici, DurumAyrinti, HedefTarih, MailDurumu)
VALUES (@id, @bas, @tetik, @kul, N'Suruyor', @hedef, N'Kapalı')",
            ("@id", id), ("@bas", DateTime.UtcNow), ("@tetik", istek.Tetik.ToString()),
            ("@kul", istek.Kullanici), ("@hedef", Gun(istek.HedefTarih)));
        return id;
    }

    /// <summary>Bülteni ve kur satırlarını yazar; aynı tarihin önceki kaydı yenisiyle değişir.</summary>
    public void BultenKaydet(TcmbFetchResult fetch)
    {
        var b = fetch.Bulten;
        var tarih = Gun(b.Tarih);
        // Deleting the date first makes a repeated fetch of the same day replace the bulletin
        // instead of adding a second copy. Rows are removed before their bulletin.
        _sql.Execute("DELETE FROM dbo.TCMBKUR_KurSatir WHERE BultenTarihi = @t", ("@t", tarih));
        _sql.Execute("DELETE FROM dbo.TCMBKUR_KurBulten WHERE BultenTarihi = @t", ("@t", tarih));
        _sql.Execute(
            @"INSERT INTO dbo.TCMBKUR_KurBulten (BultenTarihi, BultenNo, Url, RawXml, KayitUtc)
VALUES (@t, @no, @url, @xml, @an)",
            ("@t", tarih), ("@no", b.BultenNo), ("@url", fetch.Url), ("@xml", fetch.RawXml), ("@an", DateTime.UtcNow));
        // One INSERT per rate. An empty rate list stores the bulletin with no rows.
        foreach (var k in b.Kurlar)
            _sql.Execute(
                @"INSERT INTO dbo.TCMBKUR_KurSatir (BultenTarihi, Kod, Ad, AdEn, Birim, DovizAlis, DovizSatis, EfektifAlis, EfektifSatis, CaprazUsd)
VALUES (@t, @kod, @ad, @aden, @birim, @da, @ds, @ea, @es, @cu)",
                ("@t", tarih), ("@kod", k.Kod), ("@ad", k.Ad), ("@aden", k.AdEn), ("@birim", k.Birim),
                ("@da", k.DovizAlis), ("@ds", k.DovizSatis), ("@ea", k.EfektifAlis), ("@es", k.EfektifSatis),
                ("@cu", k.CaprazUsd));
    }

    public void YazimKaydet(Guid calismaId, IReadOnlyList<LogoYazimKaydi> kayitlar)
    {
        // All entries from one call share the same KayitUtc.
        var an = DateTime.UtcNow;
        foreach (var y in kayitlar)
            _sql.Execute(
                @"INSERT INTO dbo.TCMBKUR_LogoYazim (CalismaId, KayitUtc, FirmNr, Tablo, Islem, LogoRef, DateInt, CrType, Kod,
    Rates1, Rates2, Rates3, Rates4, OncekiRates1, OncekiRates2, OncekiRates3, OncekiRates4, OncekiEdate, OncekiApprove, OncekiApproveDate)
VALUES (@c, @an, @f, @tablo, @islem, @ref, @di, @cr, @kod, @r1, @r2, @r3, @r4, @o1, @o2, @o3, @o4, @oe, @oa, @oad)",
                ("@c", calismaId), ("@an", an), ("@f", y.FirmNr), ("@tablo", y.Tablo), ("@islem", y.Islem.ToString()),
                ("@ref", y.LogoRef), ("@di", y.DateInt), ("@cr", y.CrType), ("@kod", y.Kod),
                ("@r1", y.Rates1), ("@r2", y.Rates2), ("@r3", y.Rates3), ("@r4", y.Rates4),
                ("@o1", y.OncekiRates1), ("@o2", y.OncekiRates2), ("@o3", y.OncekiRates3), ("@o4", y.OncekiRates4),
                ("@oe", y.OncekiEdate), ("@oa", y.OncekiApprove), ("@oad", y.OncekiApproveDate));
    }

    /// <summary>
    /// Özeti yazar ve çalışmayı kapatır. Durum: teşhis varsa onun adı, yoksa hata varsa "Hata", yoksa "Tamam".
    /// </summary>
    public void CalismaBitir(Guid calismaId, KurCalismaOzet ozet)
    {
        // A diagnosis other than Kusur wins with its own name. With Kusur or no diagnosis, the
        // state is "Hata" if an error exists and "Tamam" otherwise.
        var durum = ozet.Tani is { } t && t != KurTaniTuru.Kusur
            ? t.ToString()
            : ozet.Hata is null ? "Tamam" : "Hata";
        // With no warnings the column is NULL, not an empty text.
        var uyarilar = ozet.Uyarilar.Count == 0 ? null : string.Join("\n", ozet.Uyarilar.Select(u => u.Metin));
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_KurCalisma SET BitisUtc = @bit, DurumAyrinti = @durum, BultenTarihi = @bt, BultenNo = @no,
    KaynakUrl = @url, KurSayisi = @ks, FirmaSayisi = @fs, Eklenen = @ek, Guncellenen = @gu, Atlanan = @at,
    Tamamlanan = @ta, Hata = @hata, Uyarilar = @uy
WHERE Id = @id",
            ("@bit", DateTime.UtcNow), ("@durum", durum), ("@bt", ozet.BultenTarihi is { } d ? Gun(d) : null),
            ("@no", ozet.BultenNo), ("@url", ozet.KaynakUrl), ("@ks", ozet.KurSayisi), ("@fs", ozet.FirmaSayisi),
            ("@ek", ozet.Eklenen), ("@gu", ozet.Guncellenen), ("@at", ozet.Atlanan), ("@ta", ozet.Tamamlanan),
            ("@hata", ozet.Hata), ("@uy", uyarilar), ("@id", calismaId));
    }

    public void MailDurumu(Guid calismaId, string durum, string? hata) =>
        _sql.Execute("UPDATE dbo.TCMBKUR_KurCalisma SET MailDurumu = @d, MailHata = @h WHERE Id = @id",
            ("@d", durum), ("@h", hata), ("@id", calismaId));

    public void KontrolKaydet(KurKontrolSonucu sonuc) =>
        _sql.Execute(
            @"INSERT INTO dbo.TCMBKUR_KurKontrol (BaslangicUtc, HedefTarih, Durum, EksikSayisi, MailDurumu, Hata, Ozet)
VALUES (@bas, @hedef, @durum, @eksik, @mail, @hata, @ozet)",
            ("@bas", sonuc.BaslangicUtc), ("@hedef", Gun(sonuc.HedefTarih)), ("@durum", sonuc.Durum),
            ("@eksik", sonuc.Logo.EksikSayisi), ("@mail", sonuc.MailDurumu), ("@hata", sonuc.Hata), ("@ozet", sonuc.Ozet));

    // ---- IMailDefteri

    public void MailKaydet(Guid? calismaId, string alicilar, string konu, string durum, string? hata) =>
        _sql.Execute(
            @"INSERT INTO dbo.TCMBKUR_MailDefteri (CalismaId, ZamanUtc, Alicilar, Konu, Durum, Hata)
VALUES (@c, @an, @to, @konu, @durum, @hata)",
            ("@c", calismaId), ("@an", DateTime.UtcNow), ("@to", alicilar), ("@konu", konu), ("@durum", durum), ("@hata", hata));

    // ---- Çalışmalar

    /// <summary>Başlangıcı [bas, bit) aralığında olan çalışmalar, yeniden eskiye.</summary>
    public IReadOnlyList<KurCalismaKaydi> CalismalariListele(DateTime? basUtc, DateTime? bitUtc, int max) =>
        _sql.Query(
            $@"SELECT TOP (@max) {CalismaKolonlari} FROM dbo.TCMBKUR_KurCalisma
WHERE (@bas IS NULL OR BaslangicUtc >= @bas) AND (@bit IS NULL OR BaslangicUtc < @bit)
ORDER BY BaslangicUtc DESC",
            CalismaOku, ("@max", max), ("@bas", basUtc), ("@bit", bitUtc));

    public KurCalismaKaydi? CalismaGetir(Guid id) =>
        _sql.Query($"SELECT {CalismaKolonlari} FROM dbo.TCMBKUR_KurCalisma WHERE Id = @id", CalismaOku, ("@id", id))
            .FirstOrDefault();

    public KurCalismaKaydi? SonCalisma() =>
        _sql.Query($"SELECT TOP (1) {CalismaKolonlari} FROM dbo.TCMBKUR_KurCalisma ORDER BY BaslangicUtc DESC", CalismaOku)
            .FirstOrDefault();

    /// <summary>
    /// Çalışmanın Logo yazımları. <paramref name="yalnizYapilanlar"/>: yalnız Logo'da gerçekten bir satırı
    /// olan (LogoRef &gt; 0) yazımlar; geri alma bunları kullanır.
    /// </summary>
    public IReadOnlyList<LogoYazimKaydi> YazimlariGetir(Guid calismaId, bool yalnizYapilanlar) =>
        _sql.Query(
            $@"SELECT {YazimKolonlari} FROM dbo.TCMBKUR_LogoYazim
WHERE CalismaId = @c AND (@yalniz = 0 OR LogoRef > 0) ORDER BY Id",
            r => YazimOku(r, 0), ("@c", calismaId), ("@yalniz", yalnizYapilanlar));

    /// <summary>
    /// Başlangıcı <paramref name="basUtc"/>'den önce olan (null: tüm) çalışmalardan kaç tanesinin
    /// silineceği ve kaçının korunacağı (hâlâ süren çalışmalar silinmez).
    /// </summary>
    public (int sayi, int korunan) CalismaSayimi(DateTime? basUtc)
    {
        // SUM over no rows yields NULL, which Int reads as 0. A NULL DurumAyrinti fails both
        // comparisons and falls in neither count.
        var r = _sql.Query(
            @"SELECT
    SUM(CASE WHEN DurumAyrinti <> N'Suruyor' THEN 1 ELSE 0 END),
    SUM(CASE WHEN DurumAyrinti = N'Suruyor' THEN 1 ELSE 0 END)
FROM dbo.TCMBKUR_KurCalisma WHERE (@bas IS NULL OR BaslangicUtc < @bas)",
            x => (Int(x, 0), Int(x, 1)), ("@bas", basUtc));
        // An aggregate query returns one row. The empty check only guards the indexer.
        return r.Count == 0 ? (0, 0) : r[0];
    }

    /// <summary>Başlangıcı <paramref name="basUtc"/>'den önce olan, bitmiş çalışmaları yazım ve e-posta kayıtlarıyla siler.</summary>
    public int CalismalariTemizle(DateTime basUtc) => Temizle(basUtc);

    public int TumCalismalariTemizle() => Temizle(null);

    /// <summary>
    /// Writes and mail entries are deleted first, with the same condition, so no child row outlives
    /// its run. Mail entries with a null CalismaId are never touched. Only the deleted run count is
    /// returned.
    /// </summary>
    private int Temizle(DateTime? basUtc)
    {
        const string kosul = "DurumAyrinti <> N'Suruyor' AND (@bas IS NULL OR BaslangicUtc < @bas)";
        _sql.Execute($"DELETE FROM dbo.TCMBKUR_LogoYazim WHERE CalismaId IN (SELECT Id FROM dbo.TCMBKUR_KurCalisma WHERE {kosul})",
            ("@bas", basUtc));
        _sql.Execute($"DELETE FROM dbo.TCMBKUR_MailDefteri WHERE CalismaId IN (SELECT Id FROM dbo.TCMBKUR_KurCalisma WHERE {kosul})",
            ("@bas", basUtc));
        return _sql.Execute($"DELETE FROM dbo.TCMBKUR_KurCalisma WHERE {kosul}", ("@bas", basUtc));
    }

    /// <summary>
    /// The state leaves 'Suruyor' here, so a rolled-back run becomes eligible for cleanup.
    /// </summary>
    public void GeriAlindiIsaretle(Guid calismaId, string kullanici, string? not) =>
        _sql.Execute(
            @"UPDATE dbo.TCMBKUR_KurCalisma SET GeriAlindi = 1, GeriAlindiUtc = @an, GeriAlanKullanici = @k,
    GeriAlmaNotu = @not, DurumAyrinti = N'GeriAlindi'
WHERE Id = @id",
            ("@an", DateTime.UtcNow), ("@k", kullanici), ("@not", not), ("@id", calismaId));

    /// <summary>Gösterge sayaçları: toplam, hatasız biten, hatalı, geri alınan.</summary>
    public (int toplam, int tam, int hatali, int geri) Sayaclar()
    {
        // Clean finishes exclude rolled-back runs. A rolled-back run with an error counts as both
        // failed and rolled back, so the three parts need not add up to the total.
        var r = _sql.Query(
            @"SELECT COUNT(*),
    SUM(CASE WHEN BitisUtc IS NOT NULL AND Hata IS NULL AND GeriAlindi = 0 THEN 1 ELSE 0 END),
    SUM(CASE WHEN Hata IS NOT NULL THEN 1 ELSE 0 END),
    SUM(CASE WHEN GeriAlindi = 1 THEN 1 ELSE 0 END)
FROM dbo.TCMBKUR_KurCalisma",
            x => (Int(x, 0), Int(x, 1), Int(x, 2), Int(x, 3)));
        return r.Count == 0 ? (0, 0, 0, 0) : r[0];
    }

    /// <summary>
    /// Aynı hedef tarih için aynı hata, başka bir çalışmada zaten e-postayla bildirildi mi.
    /// </summary>
    public bool HataBildirildi(DateOnly hedef, string? hata, Guid calismaId)
    {
        // A null error has nothing to match; the SQL equality would not match NULL anyway.
        if (hata is null)
            return false;
        // The error must match as exact text, only sent mails ('Gönderildi') count, and the
        // current run is excluded.
        return _sql.ExecuteScalar<int>(
            @"SELECT COUNT(*) FROM dbo.TCMBKUR_MailDefteri m
INNER JOIN dbo.TCMBKUR_KurCalisma c ON c.Id = m.CalismaId
WHERE c.HedefTarih = @hedef AND c.Id <> @id AND c.Hata = @hata AND m.Durum = N'Gönderildi'",
            ("@hedef", Gun(hedef)), ("@id", calismaId), ("@hata", hata)) > 0;
    }

    /// <summary>
    /// Logo geçmişine işlenebilecek yazımlar: Logo'da satırı olan her yazım, çalışmasının anı ve
    /// kullanıcısıyla; çalışma geri alındıysa geri alma bilgisiyle.
    /// </summary>
    public IReadOnlyList<KurDefterAdayi> DefterAdaylari() =>
        _sql.Query(
            $@"SELECT c.Id, y.KayitUtc, c.Kullanici, c.GeriAlindiUtc, c.GeriAlanKullanici, {string.Join(", ", YazimKolonlari.Split(", ").Select(k => "y." + k))}
FROM dbo.TCMBKUR_LogoYazim y INNER JOIN dbo.TCMBKUR_KurCalisma c ON c.Id = y.CalismaId
WHERE y.LogoRef > 0 ORDER BY y.Id",
            r => new KurDefterAdayi(r.GetGuid(0), Utc(r, 1)!.Value, Str(r, 2), YazimOku(r, 5), Utc(r, 3), Str(r, 4)));

    // ---- Bültenler

    public IReadOnlyList<KurSatirKaydi> SonBultenSatirlari() =>
        _sql.Query(
            $@"SELECT {SatirKolonlari} FROM dbo.TCMBKUR_KurSatir
WHERE BultenTarihi = (SELECT MAX(BultenTarihi) FROM dbo.TCMBKUR_KurSatir) ORDER BY Kod",
            SatirOku);

    /// <summary>[bas, bit] aralığındaki kur satırları, yeniden eskiye.</summary>
    public IReadOnlyList<KurSatirKaydi> SatirlariListele(DateOnly? bas, DateOnly? bit, int max) =>
        _sql.Query(
            $@"SELECT TOP (@max) {SatirKolonlari} FROM dbo.TCMBKUR_KurSatir
WHERE (@bas IS NULL OR BultenTarihi >= @bas) AND (@bit IS NULL OR BultenTarihi <= @bit)
ORDER BY BultenTarihi DESC, Kod",
            SatirOku, ("@max", max), ("@bas", bas is { } b ? Gun(b) : null), ("@bit", bit is { } e ? Gun(e) : null));

    public IReadOnlyList<DateOnly> BultenTarihleri(int max) =>
        _sql.Query("SELECT TOP (@max) BultenTarihi FROM dbo.TCMBKUR_KurBulten ORDER BY BultenTarihi DESC",
            r => Tarih(r, 0), ("@max", max));

    /// <summary>Arşivdeki bülteni satırlarıyla yeniden kurar; yoksa null.</summary>
    public TcmbBulletin? BultenGetir(DateOnly tarih)
    {
        var t = Gun(tarih);
        // Whether the bulletin exists is decided by its KurBulten row. A bulletin with no stored
        // rates comes back with an empty list.
        var no = _sql.Query("SELECT BultenNo FROM dbo.TCMBKUR_KurBulten WHERE BultenTarihi = @t", r => r.GetString(0), ("@t", t));
        if (no.Count == 0)
            return null;
        var kurlar = _sql.Query(
            @"SELECT Kod, Ad, AdEn, Birim, DovizAlis, DovizSatis, EfektifAlis, EfektifSatis, CaprazUsd
FROM dbo.TCMBKUR_KurSatir WHERE BultenTarihi = @t ORDER BY Kod",
            r => new TcmbRate(r.GetString(0), r.GetString(1), r.GetString(2), Int(r, 3),
                Dec(r, 4), Dec(r, 5), Dec(r, 6), Dec(r, 7), Dec(r, 8)),
            ("@t", t));
        return new TcmbBulletin(tarih, no[0], kurlar);
    }

    // ---- Kontroller

    public KurKontrolKaydi? SonKontrol() =>
        _sql.Query(
            @"SELECT TOP (1) BaslangicUtc, HedefTarih, Durum, EksikSayisi, MailDurumu, Ozet
FROM dbo.TCMBKUR_KurKontrol ORDER BY BaslangicUtc DESC, Id DESC",
            r => new KurKontrolKaydi(Utc(r, 0)!.Value, Tarih(r, 1), r.GetString(2), Int(r, 3), r.GetString(4), Str(r, 5)))
            .FirstOrDefault();

    // ---- Okuma yardımcıları

    private static KurCalismaKaydi CalismaOku(IDataRecord r) => new(
        r.GetGuid(0), Utc(r, 1)!.Value, Utc(r, 2), Str(r, 3), Str(r, 4), Str(r, 5), Tarih(r, 6),
        r.IsDBNull(7) ? null : Tarih(r, 7), Str(r, 8), Str(r, 9),
        Int(r, 10), Int(r, 11), Int(r, 12), Int(r, 13), Int(r, 14), Int(r, 15),
        r.GetString(16), Str(r, 17), Convert.ToBoolean(r.GetValue(18)), Utc(r, 19), Str(r, 20), Str(r, 21),
        Str(r, 22), Str(r, 23));

    /// <summary>
    /// The offset i is 0 for YazimlariGetir and 5 for DefterAdaylari. Rates1–4 must be non-null;
    /// the previous values may be null. Islem is stored with ToString and parsed back here.
    /// </summary>
    private static LogoYazimKaydi YazimOku(IDataRecord r, int i) => new(
        Int(r, i), r.GetString(i + 1), Enum.Parse<LogoYazimIslem>(r.GetString(i + 2)), Int(r, i + 3), Int(r, i + 4),
        Int(r, i + 5), r.GetString(i + 6),
        Dbl(r, i + 7)!.Value, Dbl(r, i + 8)!.Value, Dbl(r, i + 9)!.Value, Dbl(r, i + 10)!.Value,
        Dbl(r, i + 11), Dbl(r, i + 12), Dbl(r, i + 13), Dbl(r, i + 14),
        r.IsDBNull(i + 15) ? null : r.GetDateTime(i + 15),
        r.IsDBNull(i + 16) ? null : Convert.ToInt16(r.GetValue(i + 16)),
        r.IsDBNull(i + 17) ? null : Int(r, i + 17));

    private static KurSatirKaydi SatirOku(IDataRecord r) => new(
        Tarih(r, 0), r.GetString(1), r.GetString(2), Int(r, 3), Dec(r, 4), Dec(r, 5), Dec(r, 6), Dec(r, 7), Dec(r, 8));

    /// <summary>
    /// Dates are stored as midnight, and Tarih drops the time again.
    /// </summary>
    private static DateTime Gun(DateOnly d) => d.ToDateTime(TimeOnly.MinValue);
    private static DateOnly Tarih(IDataRecord r, int i) => DateOnly.FromDateTime(r.GetDateTime(i));
    /// <summary>
    /// This only marks the value as UTC without converting it; these columns are written from
    /// DateTime.UtcNow.
    /// </summary>
    private static DateTime? Utc(IDataRecord r, int i) =>
        r.IsDBNull(i) ? null : DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Utc);
    private static string? Str(IDataRecord r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// NULL reads as 0, so a missing count or number cannot be told apart from zero.
    /// </summary>
    private static int Int(IDataRecord r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    private static decimal Dec(IDataRecord r, int i) => Convert.ToDecimal(r.GetValue(i));
    private static double? Dbl(IDataRecord r, int i) => r.IsDBNull(i) ? null : Convert.ToDouble(r.GetValue(i));
}
