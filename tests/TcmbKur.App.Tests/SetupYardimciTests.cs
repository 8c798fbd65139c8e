/*
 * Tests the setup helpers as pure functions over strings and argument arrays. ErisimKapsami covers
 * access scope, ports, URL building and reading or replacing --urls in a command line. AgAdresleri
 * filters addresses, AdminReset covers reset-admin parsing, temporary passwords and the setup-page
 * address, KurulumYonlendirme classifies paths, and KurulumDurumu judges connection strings. The
 * last test drives WindowsServiceController.Restart through an IProcessRunner that keeps a service
 * state in memory.
 */
using TcmbKur.App.Setup;

namespace TcmbKur.App.Tests;

/// <summary>Kurulumun Windows gerektirmeyen yardımcıları: erişim kapsamı, ağ adresleri, reset-admin argümanları, kurulum yönlendirmesi.</summary>
public sealed class SetupYardimciTests
{
    /// <summary>
    /// Addresses may be separated by ';' or ',' with spaces. Loopback names match in any case, one
    /// wildcard or LAN address makes the list YerelAg, and an empty string counts as server-only.
    /// </summary>
    [Theory]
    [InlineData("", ErisimTuru.YalnizSunucu)]
    [InlineData("http://127.0.0.1:5230; http://LOCALHOST:5231", ErisimTuru.YalnizSunucu)]
    [InlineData("http://[::1]:5230/yol", ErisimTuru.YalnizSunucu)]
    [InlineData("http://127.0.0.1:5230,http://+:5230", ErisimTuru.YerelAg)]
    [InlineData("http://192.168.1.5:5230", ErisimTuru.YerelAg)]
    public void Erisim_turu_ancak_tum_adresler_yerelse_yalniz_sunucu(string urls, ErisimTuru beklenen) =>
        Assert.Equal(beklenen, ErisimKapsami.Coz(urls));

    /// <summary>
    /// Only the first address counts. Without a port, the scheme default applies: 443 for https, 80
    /// for http. 70000 and +5 fall back to 80, and a list with no address gives VarsayilanPort.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:8080;http://x:9", 8080)]
    [InlineData("https://sunucu/yol", 443)]
    [InlineData("http://[::1]", 80)]
    [InlineData("http://[::1]:8676/yol", 8676)]
    [InlineData("http://sunucu:70000", 80)]
    [InlineData("http://sunucu:+5", 80)]
    [InlineData(" ; ", ErisimKapsami.VarsayilanPort)]
    public void Port_ilk_adresten_yoksa_sema_varsayilani(string urls, int beklenen) =>
        Assert.Equal(beklenen, ErisimKapsami.Port(urls));

    [Theory]
    [InlineData("http://127.0.0.1:8080", "ag", "http://+:8080")]
    [InlineData("http://+:8080", " LOCAL ", "http://127.0.0.1:8080")]
    [InlineData(null, "lan", "http://+:5230")]
    [InlineData("http://a:1, http://b:2", "bilinmez", "http://a:1;http://b:2")]
    [InlineData(null, null, "http://127.0.0.1:5230")]
    public void Kapsam_tanininca_portu_koruyarak_tek_adres_uretir(string? urls, string? kapsam, string beklenen) =>
        Assert.Equal(beklenen, ErisimKapsami.Cozumle(urls, kapsam));

    /// <summary>
    /// Port 0 falls back to 5230; a valid port is kept.
    /// </summary>
    [Theory]
    [InlineData(ErisimTuru.YalnizSunucu, 8080, "http://127.0.0.1:8080")]
    [InlineData(ErisimTuru.YerelAg, 0, "http://+:5230")]
    public void Gecersiz_port_varsayilana_doner(ErisimTuru tur, int port, string beklenen) =>
        Assert.Equal(beklenen, ErisimKapsami.Url(tur, port));

    [Theory]
    [InlineData("http://+:8080", "http://127.0.0.1:8080")]
    [InlineData("http://0.0.0.0", "http://127.0.0.1:80")]
    [InlineData("https://[::1]:8443", "https://[::1]:8443")]
    [InlineData("http://sunucu:81/x;http://b:2", "http://sunucu:81")]
    [InlineData("", "http://127.0.0.1:5230")]
    public void Yoklama_adresi_jokeri_loopbacke_cevirir(string urls, string beklenen) =>
        Assert.Equal(beklenen, ErisimKapsami.YoklamaAdresi(urls));

    /// <summary>
    /// --urls= is matched outside quotes only (the quoted path contains one too) and in any case,
    /// and quotes are stripped from the value. An empty value or the space-separated form gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\TcmbKur\\TcmbKur.App.exe\" --urls=http://+:5230 --x", "http://+:5230")]
    [InlineData("\"C:\\a --urls=http://a\\app.exe\" --URLS=\"http://b:1; http://c:2\"", "http://b:1; http://c:2")]
    [InlineData("app.exe --urls= --x", null)]
    [InlineData("app.exe --urls \"http://x:1\"", null)]
    public void Komut_satirindan_urls_okunur(string satir, string? beklenen) =>
        Assert.Equal(beklenen, ErisimKapsami.UrlsCoz(satir));

    /// <summary>
    /// Replaces the value in place and keeps the rest of the line, or appends it when absent.
    /// Values containing spaces are quoted. A blank new value returns the trimmed line unchanged,
    /// and a null line gives just the argument.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\a b\\app.exe\" --urls=http://+:5230 --x", "http://127.0.0.1:5231", "\"C:\\a b\\app.exe\" --urls=http://127.0.0.1:5231 --x")]
    [InlineData("app.exe --urls=\"http://a:1 x\" --y", "http://c:3", "app.exe --urls=http://c:3 --y")]
    [InlineData("app.exe", "http://a:1; http://b:2", "app.exe --urls=\"http://a:1; http://b:2\"")]
    [InlineData(null, "http://a:1", "--urls=http://a:1")]
    [InlineData(" app.exe --urls=http://a:1 ", "  ", "app.exe --urls=http://a:1")]
    public void Komut_satirinda_urls_degistirilir_ya_da_eklenir(string? satir, string yeni, string beklenen)
    {
        var sonuc = ErisimKapsami.UrlsDegistir(satir, yeni);
        Assert.Equal(beklenen, sonuc);
        // Yazılan değer aynen geri okunur.
        if (!string.IsNullOrWhiteSpace(yeni)) Assert.Equal(yeni.Trim(), ErisimKapsami.UrlsCoz(sonuc));
    }

    [Fact]
    public void Ag_adreslerinden_yalniz_erisilebilir_ipv4ler_birer_kez_kalir() =>
        Assert.Equal(["10.0.0.5", "192.168.1.7", "172.16.0.1"], AgAdresleri.Ayikla(
            ["10.0.0.5", " 192.168.1.7 ", "127.0.0.1", "169.254.3.4", "0.0.0.0", "fe80::1", "::1", "ad", null!, "10.0.0.5", "172.16.0.1"]));

    /// <summary>
    /// The command name matches in any case. The last plain argument is the user (trimmed; blanks
    /// ignored; default admin). --password takes the next argument as its value, and with none the
    /// password is null. An unknown option skips its next argument unless that is itself an option.
    /// The --urls= form is ignored.
    /// </summary>
    [Theory]
    [InlineData(new[] { "reset-admin" }, "admin", null)]
    [InlineData(new[] { "RESET-ADMIN", "ops", "--password", "Gizli 1" }, "ops", "Gizli 1")]
    [InlineData(new[] { "reset-admin", "ops", "--PASSWORD" }, "ops", null)]
    [InlineData(new[] { "reset-admin", "--bilinmez", "deger", "ops" }, "ops", null)]
    [InlineData(new[] { "reset-admin", "--bilinmez", "--password", "p" }, "admin", "p")]
    [InlineData(new[] { "reset-admin", "--urls=http://x", "ops" }, "ops", null)]
    [InlineData(new[] { "reset-admin", "a", " b " }, "b", null)]
    [InlineData(new[] { "reset-admin", "   " }, "admin", null)]
    public void Reset_admin_argumanlari(string[] args, string kullanici, string? parola)
    {
        Assert.True(AdminReset.IsCommand(args));
        Assert.Equal((kullanici, parola), AdminReset.ParseArgs(args));
    }

    [Fact]
    public void Gecici_parola_karisabilir_karakter_icermez()
    {
        var p = AdminReset.GeciciParola(400);
        Assert.Equal(400, p.Length);
        Assert.DoesNotContain(p, c => "0O1lI".Contains(c) || !char.IsAsciiLetterOrDigit(c));
    }

    [Theory]
    [InlineData(null, "http://127.0.0.1:5230/setup/index.html")]
    [InlineData("http://+:8080", "http://127.0.0.1:8080/setup/index.html")]
    [InlineData("http://0.0.0.0:81;http://x:1", "http://127.0.0.1:81/setup/index.html")]
    [InlineData("http://[::]:82", "http://127.0.0.1:82/setup/index.html")]
    [InlineData("https://sunucu/", "https://sunucu:443/setup/index.html")]
    [InlineData("bozuk adres", "http://127.0.0.1:5230/setup/index.html")]
    public void Reset_admin_kurulum_adresini_gosterir(string? dinleme, string beklenen) =>
        Assert.Equal(beklenen, AdminReset.KurulumAdresiUret(dinleme));

    /// <summary>
    /// Prefixes ignore case and match only at a segment boundary: /setupx and /api/kurulumx are not
    /// exempt, /apix is not an API path but /API is, and the servis-bekle page is exempt.
    /// </summary>
    [Theory]
    [InlineData("/setup", true, false)]
    [InlineData("/SETUP/index.html", true, false)]
    [InlineData("/setupx", false, false)]
    [InlineData("/css2/a.css", false, false)]
    [InlineData("/api/kurulum/durum", true, true)]
    [InlineData("/api/kurulumx", false, true)]
    [InlineData("/API", false, true)]
    [InlineData("/apix", false, false)]
    [InlineData("/_content/Calsalor.Blazor/servis-bekle.html", true, false)]
    [InlineData("", false, false)]
    public void Kurulum_modunda_muaf_ve_api_yollari(string yol, bool muaf, bool api) =>
        Assert.Equal((muaf, api), (KurulumYonlendirme.Muaf(yol), KurulumYonlendirme.ApiMi(yol)));

    /// <summary>
    /// No string, no database, no server, or an unparsable string each leave setup mode on, with a
    /// matching note.
    /// </summary>
    [Theory]
    [InlineData(null, "yapılandırılmamış")]
    [InlineData("Server=127.0.0.1,1433;User ID=sa;Password=x", "veritabanı adı yok")]
    [InlineData("Database=TCMBKUR", "SQL sunucusu yok")]
    [InlineData("bozuk", "geçersiz")]
    public void Eksik_baglanti_dizesi_kurulum_modu_demektir(string? ham, string not)
    {
        var d = KurulumDurumu.Coz(ham);
        Assert.False(d.Hazir);
        Assert.Contains(not, d.Not);
    }

    [Fact]
    public void Tam_baglanti_dizesi_hazir_ve_havuz_beklemesiz()
    {
        // A complete string is ready, and Pool Blocking Period=NeverBlock is added to it.
        var d = KurulumDurumu.Coz("Server=127.0.0.1,1433;Database=TCMBKUR;User ID=sa;Password=x");
        Assert.True(d.Hazir);
        Assert.Contains("Pool Blocking Period=NeverBlock", d.BaglantiDizesi);
    }

    /// <summary>
    /// stop sets STOP_PENDING and resets the query count. The third query after that reports
    /// STOPPED. start returns 0 only once the service is STOPPED, and 1056 otherwise. Every other
    /// call reports the current state.
    /// </summary>
    private sealed class SahteSc : IProcessRunner
    {
        private string Durum = "RUNNING";
        private int _sorgu;
        public CommandResult Run(string fileName, string arguments)
        {
            if (arguments.StartsWith("stop")) { Durum = "STOP_PENDING"; _sorgu = 0; }
            else if (arguments.StartsWith("query") && Durum == "STOP_PENDING" && ++_sorgu == 3) Durum = "STOPPED";
            else if (arguments.StartsWith("start")) return Durum == "STOPPED" ? new(0, "", "") : new(1056, "", "");
            return new(0, "STATE : " + Durum, "");
        }
    }

#pragma warning disable CA1416 // sc.exe is faked; the wrapper's logic runs anywhere
    [Fact]
    public void Yeniden_baslatma_servis_durana_dek_bekleyip_baslatir()
        => Assert.True(new WindowsServiceController(new SahteSc()).Restart("ERP TcmbKur").Success);
#pragma warning restore CA1416
}
