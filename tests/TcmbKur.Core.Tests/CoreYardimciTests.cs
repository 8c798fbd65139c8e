/*
 * Tests core helpers that need no database. It covers password hashing, mail delivery through
 * MailKitEmailSender to a netDumbster SMTP server, SMTP security parsing, proxy choice through
 * AyarliVekil and VekilSunucu, rate settings parsing, SQL connection strings, the grant SQL built
 * by LogoYetkiSql, and the OrtakKurBayragi decisions. BellekDepo keeps settings in a dictionary,
 * and OnekKoruyucu protects secrets with a reversible "k:"-prefixed base64 form. Ornek wires both
 * into a RuntimeSettings, so each test starts from empty settings.
 */
using System.Net;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using TcmbKur.Core.Data;
using TcmbKur.Core.Data.Config;
using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;
using TcmbKur.Core.Mail;
using TcmbKur.Core.Net;
using TcmbKur.Core.Scheduling;
using TcmbKur.Core.Security;

namespace TcmbKur.Core.Tests;

/// <summary>Bellekte ayar deposu (bu projenin sınamaları için).</summary>
internal sealed class BellekDepo : IConfigStore
{
    /// <summary>
    /// Each key holds either a plain or a protected value; writing one form sets the other to null.
    /// GetAll reports null as the value of protected keys.
    /// </summary>
    public readonly Dictionary<string, (string? Deger, string? Korunan)> Satirlar = new();
    public string? Get(string key) => Satirlar.TryGetValue(key, out var s) ? s.Deger : null;
    public string? GetProtected(string key) => Satirlar.TryGetValue(key, out var s) ? s.Korunan : null;
    public void Set(string key, string value) => Satirlar[key] = (value, null);
    public void SetProtected(string key, string protectedValue) => Satirlar[key] = (null, protectedValue);
    public int Delete(string key) => Satirlar.Remove(key) ? 1 : 0;
    public Dictionary<string, string?> GetAll() => Satirlar.ToDictionary(x => x.Key, x => x.Value.Deger);
}

/// <summary>"k:" önekli base64 koruyucu; önek yoksa çözülemez.</summary>
internal sealed class OnekKoruyucu : ISecretProtector
{
    public string Protect(string plaintext) => "k:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plaintext));
    /// <summary>
    /// Empty input gives Yok, a value starting with "k:" decodes to Basarili, and anything else
    /// gives Cozulemedi. For example, Coz("bozuk") is Cozulemedi, which the tests use to plant an
    /// unreadable secret.
    /// </summary>
    public SirCozum Coz(string protectedValue, string anahtarAdi) =>
        string.IsNullOrEmpty(protectedValue) ? SirCozum.Yok
        : protectedValue.StartsWith("k:") ? SirCozum.Basarili(Unprotect(protectedValue))
        : SirCozum.Cozulemedi;
    /// <summary>
    /// The two prefix characters are cut off before base64 decoding.
    /// </summary>
    public string Unprotect(string protectedValue) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedValue[2..]));
}

internal static class Ornek
{
    /// <summary>
    /// The store is returned with the settings so that tests can write raw protected rows directly,
    /// without going through Protect.
    /// </summary>
    public static (RuntimeSettings Ayar, BellekDepo Depo) Ayarlar()
    {
        var depo = new BellekDepo();
        return (new RuntimeSettings(depo, new OnekKoruyucu()), depo);
    }
}

public class CoreYardimciTests
{
    [Fact]
    public void Parola_ozeti_dogru_parolayi_kabul_eder_yanlisi_reddeder()
    {
        var ozet = PasswordHasher.Hash("Gizli-Parola1");
        Assert.True(PasswordHasher.Verify(ozet, "Gizli-Parola1"));
        // A password that differs only in letter case must fail verification.
        Assert.False(PasswordHasher.Verify(ozet, "gizli-parola1"));
        // Tuzlu: aynı parolanın iki özeti farklıdır.
        Assert.NotEqual(ozet, PasswordHasher.Hash("Gizli-Parola1"));
    }

    /// <summary>
    /// Covers an empty string, a plain password, a non-numeric count and text that is not base64.
    /// Each must verify as false.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Gizli-Parola1")]
    [InlineData("PBKDF2$abc$AAAA$AAAA")]
    [InlineData("PBKDF2$1000$%%%$AAAA")]
    public void Parola_ozeti_bozuksa_eslesmez(string bozuk) =>
        Assert.False(PasswordHasher.Verify(bozuk, "Gizli-Parola1"));

    [Fact]
    public async Task Eposta_ayarlardaki_profille_ekiyle_teslim_edilir()
    {
        using var sunucu = SimpleSmtpServer.Start();
        var (ayar, _) = Ornek.Ayarlar();
        ayar.SetString("Smtp.Host", "127.0.0.1");
        ayar.SetInt("Smtp.Port", sunucu.Configuration.Port);
        // Security mode Yok is used for the connection to the local SMTP server.
        SmtpGuvenlik.Yaz(ayar, SmtpGuvenligi.Yok, false);
        ayar.SetString("Smtp.FromName", "TcmbKur");
        ayar.SetString("Smtp.FromAddress", "kur@firma.local");

        var csv = Encoding.UTF8.GetBytes("Kod;Kur\r\nUSD;34,5\r\n");
        // Both recipients are given in one semicolon-separated string, and both must arrive as
        // separate addresses.
        await new MailKitEmailSender(ayar).SendAsync(new EmailMessage(
            "a@firma.local; b@firma.local", "TCMB Kurları — 15.03.2025", "<p>Kurlar</p>",
            [new EmailAttachment("tcmb-kurlar-20250315.csv", "text/csv", csv)]), CancellationToken.None);

        // Delivery is polled for up to 50 × 100 ms = 5 seconds after SendAsync returns.
        for (var i = 0; i < 50 && sunucu.ReceivedEmailCount == 0; i++) await Task.Delay(100);
        var gelen = Assert.Single(sunucu.ReceivedEmail);
        Assert.Equal(new[] { "a@firma.local", "b@firma.local" }, gelen.ToAddresses.Select(a => a.Address).Order());
        // The raw data is parsed with MimeKit, so the subject, the sender and the decoded
        // attachment bytes can be compared with what was sent.
        var mime = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(gelen.Data)));
        Assert.Equal("TCMB Kurları — 15.03.2025", mime.Subject);
        Assert.Equal("kur@firma.local", mime.From.Mailboxes.Single().Address);
        var ek = Assert.IsAssignableFrom<MimePart>(Assert.Single(mime.Attachments));
        Assert.Equal("tcmb-kurlar-20250315.csv", ek.FileName);
        using var icerik = new MemoryStream();
        ek.Content.DecodeTo(icerik);
        Assert.Equal(csv, icerik.ToArray());
    }

    [Fact]
    public async Task Eposta_sunucusu_tanimsizsa_gonderim_hata_verir()
    {
        var (ayar, _) = Ornek.Ayarlar();
        // With no Smtp.Host set, SendAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new MailKitEmailSender(ayar).SendAsync(new EmailMessage("a@b.c", "k", "<p/>"), CancellationToken.None));
    }

    /// <summary>
    /// Mode names match regardless of case, and empty or unknown values such as "1" fall back to
    /// StartTls.
    /// </summary>
    [Theory]
    [InlineData("ssltls", SmtpGuvenligi.SslTls)]
    [InlineData("Otomatik", SmtpGuvenligi.Otomatik)]
    [InlineData("", SmtpGuvenligi.StartTls)]
    [InlineData("1", SmtpGuvenligi.StartTls)]
    public void Smtp_guvenligi_okunur_taninmayan_deger_starttls(string kayitli, SmtpGuvenligi beklenen)
    {
        var (ayar, _) = Ornek.Ayarlar();
        ayar.SetString("Smtp.Guvenlik", kayitli);
        Assert.Equal(beklenen, SmtpGuvenlik.Oku(ayar));
    }

    /// <summary>
    /// Only StartTls on 587 and SslTls on 465 pass without a warning; the other pairs shown,
    /// including Yok on 25, produce a warning.
    /// </summary>
    [Theory]
    [InlineData(SmtpGuvenligi.StartTls, 587, false)]
    [InlineData(SmtpGuvenligi.StartTls, 465, true)]
    [InlineData(SmtpGuvenligi.SslTls, 465, false)]
    [InlineData(SmtpGuvenligi.SslTls, 587, true)]
    [InlineData(SmtpGuvenligi.Yok, 25, true)]
    public void Smtp_kip_port_uyusmazligi_uyarilir(SmtpGuvenligi kip, int port, bool uyari) =>
        Assert.Equal(uyari, SmtpGuvenlik.Uyari(kip, port) is not null);

    [Fact]
    public void Ayarli_vekil_ayar_degisince_yolunu_degistirir()
    {
        var (ayar, _) = Ornek.Ayarlar();
        var sistem = new WebProxy("http://sistem.local:3128");
        // AyarliVekil reads its decision through the delegate. Setting changes take effect only
        // after Tazele.
        var vekil = new AyarliVekil(() => VekilSunucu.Oku(ayar), sistem);
        var hedef = new Uri("https://www.tcmb.gov.tr/kurlar/today.xml");

        // Ayar yok: otomatik → sistem vekili.
        Assert.Equal(new Uri("http://sistem.local:3128/"), vekil.GetProxy(hedef));

        ayar.SetString(VekilSunucu.AnahtarMod, "elle");
        ayar.SetString(VekilSunucu.AnahtarAdres, "vekil.firma.local:8080");
        ayar.SetString(VekilSunucu.AnahtarKullanici, @"FIRMA\kur");
        ayar.SetSecret(VekilSunucu.AnahtarParola, "p@ss");
        vekil.Tazele();
        Assert.Equal(VekilMod.Elle, vekil.Karar().Mod);
        Assert.False(vekil.IsBypassed(hedef));
        Assert.Equal(new Uri("http://vekil.firma.local:8080/"), vekil.GetProxy(hedef));
        var kimlik = vekil.Credentials!.GetCredential(hedef, "Basic")!;
        Assert.Equal(("FIRMA", "kur", "p@ss"), (kimlik.Domain, kimlik.UserName, kimlik.Password));

        // Mode "yok" bypasses every target, and GetProxy returns null.
        ayar.SetString(VekilSunucu.AnahtarMod, "yok");
        vekil.Tazele();
        Assert.True(vekil.IsBypassed(hedef));
        Assert.Null(vekil.GetProxy(hedef));
    }

    [Fact]
    public void Ayarli_vekil_ayar_okunamazsa_sistem_vekiline_duser()
    {
        // When the settings delegate throws, the decision falls back to Otomatik and the system
        // proxy is used.
        var vekil = new AyarliVekil(() => throw new InvalidOperationException("db yok"), new WebProxy("http://sistem.local:3128"));
        Assert.Equal(VekilMod.Otomatik, vekil.Karar().Mod);
        Assert.Equal(new Uri("http://sistem.local:3128/"), vekil.GetProxy(new Uri("https://www.tcmb.gov.tr/")));
    }

    [Fact]
    public void Kur_ayarlari_kayitli_degerleri_cozer()
    {
        var (ayar, _) = Ornek.Ayarlar();
        ayar.SetString("Schedule.Mode", "interval");
        // "3, 12,x,3" gives 3 and 12: spaces are trimmed, "x" is dropped and the repeated 3 is
        // removed.
        ayar.SetString("Kur.Firmalar", "3, 12,x,3");
        ayar.SetString("Kur.Kodlar", "usd,EUR");
        ayar.SetString("Kur.Eslestirme", "DS,DA,ES,EA");
        // An offset of 1 moves the target day one day past the date of the given time.
        ayar.SetInt("Kur.HedefOfset", 1);
        // The stored -4 is read back as 0.
        ayar.SetInt("Logo.KullaniciNo", -4);
        ayar.SetSecret("Logo.ConnectionString", "Server=logo");
        var a = new KurAyarOkuyucu(ayar, new DbOptions("Server=uygulama")).Oku();
        Assert.Equal(ScheduleMode.Interval, a.Mode);
        Assert.Equal(new[] { 3, 12 }, a.FirmaNolari);
        Assert.True(a.KodSecili("eur"));
        Assert.False(a.KodSecili("GBP"));
        Assert.Equal(KurKaynak.DovizAlis, a.Eslestirme.Kaynak(2));
        Assert.Equal(new DateOnly(2025, 3, 15), a.HedefGun(new DateTime(2025, 3, 14, 16, 0, 0)));
        Assert.Equal(0, a.LogoKullaniciNo);
        Assert.Equal("Server=logo", a.LogoConnectionString);
    }

    [Fact]
    public void Kur_ayarlari_cozulemeyen_logo_baglantisini_bildirir()
    {
        var (ayar, depo) = Ornek.Ayarlar();
        // A raw protected value without the "k:" prefix cannot be decoded. The connection string
        // then reads as empty and LogoConnHatasi explains why.
        depo.SetProtected("Logo.ConnectionString", "baska-halkanin-sifresi");
        var a = new KurAyarOkuyucu(ayar, new DbOptions("Server=uygulama")).Oku();
        Assert.Equal("", a.LogoConnectionString);
        Assert.Contains("çözülemedi", a.LogoConnHatasi);

        // A missing connection string, with empty DbOptions, also yields an error text.
        Assert.NotNull(new KurAyarOkuyucu(Ornek.Ayarlar().Ayar, new DbOptions()).Oku().LogoConnHatasi);
    }

    /// <summary>
    /// Tokens are trimmed and matched regardless of case, and the missing or unknown ones keep the
    /// default DA,DS,EA,ES. For example, "XX,,DA" keeps DA and DS in the first two slots, puts DA
    /// third and keeps ES fourth.
    /// </summary>
    [Theory]
    [InlineData("DA,DS,EA,ES", "DA,DS,EA,ES")]
    [InlineData("es, ea ,ds,da", "ES,EA,DS,DA")]
    [InlineData("DS", "DS,DS,EA,ES")]
    [InlineData("XX,,DA", "DA,DS,DA,ES")]
    public void Kur_eslestirmesi_metinden_cozulur(string metin, string beklenen) =>
        Assert.Equal(beklenen, KurEslestirme.Coz(metin).ToString());

    [Fact]
    public void Sql_baglanti_dizesi_kurulur_degistirilir_maskelenir_cozulur()
    {
        // The server text is trimmed, user and password give SQL login security, and 20 becomes
        // Connect Timeout.
        var sql = SqlBaglanti.Olustur(" 10.0.0.5,1433 ", "LOGODB", "sa", "s3cr;et", 20);
        Assert.Contains("Integrated Security=False", sql);
        Assert.Contains("Trust Server Certificate=True", sql);
        Assert.Contains("Connect Timeout=20", sql);
        Assert.Equal(("10.0.0.5,1433", "LOGODB", "sa"), SqlBaglanti.Coz(sql));
        Assert.True(SqlBaglanti.ParolaVarMi(sql));
        Assert.Contains("Password=***", SqlBaglanti.Maskele(sql));
        Assert.DoesNotContain("s3cr", SqlBaglanti.Maskele(sql));
        Assert.Equal("master", SqlBaglanti.Coz(SqlBaglanti.VeritabaniDegistir(sql, "master")).veritabani);

        // A blank user name switches to Integrated Security.
        var win = SqlBaglanti.Olustur(".", kullanici: "  ");
        Assert.Contains("Integrated Security=True", win);
        Assert.False(SqlBaglanti.ParolaVarMi(win));
        // Text that does not parse yields three empty parts, and Maskele returns a fixed
        // placeholder instead of echoing the input.
        Assert.Equal(("", "", ""), SqlBaglanti.Coz("bu=bir;dize=değil;;;x"));
        Assert.Equal("(çözümlenemeyen bağlantı dizesi)", SqlBaglanti.Maskele("Server=x;Bozuk"));
    }

    [Fact]
    public void Logo_yetki_sql_metni_kullaniciya_gore_kurulur_ve_kacislanir()
    {
        // The SQL login gets only a database user and db_owner membership. The ] in the name is
        // doubled inside brackets, and quotes are doubled once for the literal and again for
        // EXEC('...'), so O'Neil becomes O''''Neil in the N'' literal.
        var sqlKullanici = LogoYetkiSql.UretBaglantiya("LOGO]DB", "Server=.;User ID=O'Neil;Password=x");
        Assert.DoesNotContain("CREATE LOGIN", sqlKullanici);
        Assert.Equal(
            "EXEC('USE [LOGO]]DB]; IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N''O''''Neil'') " +
            "CREATE USER [O''Neil] FOR LOGIN [O''Neil]; ALTER ROLE db_owner ADD MEMBER [O''Neil];');", sqlKullanici);

        // Integrated Security maps to the NT AUTHORITY\SYSTEM Windows login, which is created
        // first if missing.
        var sistem = LogoYetkiSql.UretBaglantiya("LOGODB", "Server=.;Integrated Security=True");
        Assert.StartsWith("IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'NT AUTHORITY\\SYSTEM')\n" +
                          "    CREATE LOGIN [NT AUTHORITY\\SYSTEM] FROM WINDOWS;\n", sistem);
        Assert.Contains("ALTER ROLE db_owner ADD MEMBER [NT AUTHORITY\\SYSTEM]", sistem);
    }

    /// <summary>
    /// Spaces, other names and digits are accepted, and unknown or null text gives Otomatik.
    /// Writing a mode with ModYaz and parsing it back must return the same mode.
    /// </summary>
    [Theory]
    [InlineData("yok", VekilMod.Yok)]
    [InlineData(" Manual ", VekilMod.Elle)]
    [InlineData("2", VekilMod.Elle)]
    [InlineData("otomatik", VekilMod.Otomatik)]
    [InlineData("bilinmeyen", VekilMod.Otomatik)]
    [InlineData(null, VekilMod.Otomatik)]
    public void Vekil_modu_cozulur(string? ham, VekilMod beklenen)
    {
        Assert.Equal(beklenen, VekilSunucu.ModCoz(ham));
        Assert.Equal(beklenen, VekilSunucu.ModCoz(VekilSunucu.ModYaz(beklenen)));
    }

    [Theory]
    [InlineData("vekil.firma.local:8080", "http://vekil.firma.local:8080/", null)]
    [InlineData("https://vekil:443", "https://vekil/", null)]
    [InlineData("socks5://vekil:1080", null, "yalnız http")]
    [InlineData("  ", null, "boş")]
    [InlineData("http://", null, "anlaşılamadı")]
    public void Vekil_adresi_cozulur_hatasi_aciklanir(string ham, string? adres, string? hata)
    {
        Assert.Equal(adres, VekilSunucu.AdresCoz(ham)?.ToString());
        if (hata is null) Assert.Null(VekilSunucu.AdresHatasi(ham));
        else Assert.Contains(hata, VekilSunucu.AdresHatasi(ham));
    }

    [Fact]
    public void Vekil_parolasi_yalniz_elle_modda_okunur_bozugu_bildirilir()
    {
        var (ayar, depo) = Ornek.Ayarlar();
        ayar.SetString(VekilSunucu.AnahtarMod, "otomatik");
        depo.SetProtected(VekilSunucu.AnahtarParola, "bozuk");
        // In Otomatik mode the password is not read, so the unreadable secret is not reported.
        Assert.False(VekilSunucu.Oku(ayar).ParolaBozuk);
        ayar.SetString(VekilSunucu.AnahtarMod, "elle");
        ayar.SetString(VekilSunucu.AnahtarAdres, "vekil:8080");
        var karar = VekilSunucu.Oku(ayar);
        Assert.True(karar.ParolaBozuk);
        Assert.Contains("çözülemiyor", karar.Uyari);
    }

    [Fact]
    public void Ortak_kur_bayragi_bilinen_sayisal_sutunu_secer()
    {
        // UseDailyExchange is picked even though the other columns in the list are numeric as
        // well.
        Assert.Equal("UseDailyExchange", OrtakKurBayragi.Sec([
            new LogoSutun("GENELKUR", "nvarchar"), new LogoSutun("COMMONEXCHANGE", "int"),
            new LogoSutun("UseDailyExchange", "smallint"), new LogoSutun("DAILYEXCHREF", "bit")]));
        // Bilinen ad yoksa ortak + kur sözcüğü taşıyan en dar sayısal sütun.
        Assert.Equal("GUNLUKKUR", OrtakKurBayragi.Sec([new LogoSutun("ORTAK_CURRENCY_X", "int"), new LogoSutun("GUNLUKKUR", "bit")]));
        // Neither column qualifies, so the result is null.
        Assert.Null(OrtakKurBayragi.Sec([new LogoSutun("DAILYEXCHANGECOUNT", "int"), new LogoSutun("NAME", "int")]));
    }

    /// <summary>
    /// A null flag gives Bilinmiyor, true gives Ortak and false gives Firma. Without the table,
    /// false gives Ortak as well.
    /// </summary>
    [Theory]
    [InlineData(null, true, LogoKurKaynagi.Bilinmiyor)]
    [InlineData(true, true, LogoKurKaynagi.Ortak)]
    [InlineData(false, true, LogoKurKaynagi.Firma)]
    [InlineData(false, false, LogoKurKaynagi.Ortak)]
    public void Ortak_kur_bayragi_firma_kaynagini_belirler(bool? bayrak, bool tabloVar, LogoKurKaynagi beklenen) =>
        Assert.Equal(beklenen, OrtakKurBayragi.Karar(bayrak, tabloVar));

    [Fact]
    public void Ortak_tablo_karari_secili_firmalardan_birlesir()
    {
        var kaynaklar = new LogoKurKaynaklari("USEDAILYEXCHANGE", [
            new LogoFirmaKurKaynagi(1, "A", true, LogoKurKaynagi.Firma),
            new LogoFirmaKurKaynagi(2, "B", true, LogoKurKaynagi.Ortak),
            new LogoFirmaKurKaynagi(3, "C", true, LogoKurKaynagi.Bilinmiyor)]);
        // In Otomatik mode the common table is included once a selected firm (firm 2) reads Ortak.
        // Gizle excludes it and Goster includes it whatever is selected, and with no firms
        // selected Gizle leaves the source Bilinmiyor.
        Assert.False(OrtakKurBayragi.Karar(OrtakTabloSecimi.Otomatik, kaynaklar, [1], false).Dahil);
        Assert.True(OrtakKurBayragi.Karar(OrtakTabloSecimi.Otomatik, kaynaklar, [1, 2], false).Dahil);
        Assert.Equal(LogoKurKaynagi.Bilinmiyor, OrtakKurBayragi.Karar(OrtakTabloSecimi.Gizle, kaynaklar, [], true).Kaynak);
        Assert.False(OrtakKurBayragi.Karar(OrtakTabloSecimi.Gizle, kaynaklar, [2], false).Dahil);
        Assert.True(OrtakKurBayragi.Karar(OrtakTabloSecimi.Goster, kaynaklar, [1], false).Dahil);
    }
}
