/*
 * Turns a "lang" query parameter into a culture cookie and a redirect, picks a fallback local HTTP
 * port when the configured one is taken, and declares enums and interfaces shared across the
 * library. On a GET carrying lang, the middleware narrows the value with Kultur, stores it through
 * the supplied or standard cookie writer, then redirects to the same path with LangsizSorgu
 * removing lang. YedekUrl reads the first URL from Parcala, probes its port, and scans upward with
 * IlkBos. Port checks arrive as a delegate, so BosMu can be swapped for another probe.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;

namespace Calsalor.Blazor.Servis
{
    public static class CalsalorDilDevri
    {
        /// <summary>
        /// Only the part before the first hyphen counts, case-insensitively: " TR-de " becomes "tr"
        /// and returns "tr-TR", "de" returns null. A leading hyphen is not cut, so "-en" stays
        /// whole and yields null.
        /// </summary>
        public static string Kultur(string deger)
        {
            if (string.IsNullOrWhiteSpace(deger)) return null;
            var onek = deger.Trim().ToLowerInvariant();
            var sem = onek.IndexOf('-');
            if (sem > 0) onek = onek.Substring(0, sem);
            switch (onek)
            {
                case "en": return "en-US";
                case "tr": return "tr-TR";
                default: return null;
            }
        }

        /// <summary>
        /// Keys are percent-decoded and compared ignoring case, and empty segments are dropped:
        /// "?a=1&amp;LANG=tr&amp;&amp;b" gives "?a=1&amp;b", "?lang=en" gives "".
        /// </summary>
        public static string LangsizSorgu(string sorgu)
        {
            if (string.IsNullOrEmpty(sorgu)) return "";
            var kalan = sorgu.TrimStart('?').Split('&', System.StringSplitOptions.RemoveEmptyEntries)
                .Where(p => !Anahtar(p).Equals("lang", System.StringComparison.OrdinalIgnoreCase)).ToArray();
            return kalan.Length == 0 ? "" : "?" + string.Join('&', kalan);
        }

        public static void StandartCerezYaz(HttpContext ctx, string kultur)
        {
            // Uses the framework's default culture cookie name and value format, so the cookie
            // request culture provider can read it on later requests; Secure follows the current
            // request's scheme.
            ctx.Response.Cookies.Append(
                CookieRequestCultureProvider.DefaultCookieName,
                CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(kultur)),
                new CookieOptions
                {
                    Expires = System.DateTimeOffset.UtcNow.AddYears(1),
                    IsEssential = true,
                    HttpOnly = true,
                    Secure = ctx.Request.IsHttps,
                    SameSite = SameSiteMode.Lax,
                });
        }

        public static IApplicationBuilder UseCalsalorDilDevri(this IApplicationBuilder app, System.Action<HttpContext, string> cerezYaz = null)
            => app.Use((ctx, next) =>
            {
                // Non-GET requests and requests without lang pass through unchanged.
                if (!HttpMethods.IsGet(ctx.Request.Method) || !ctx.Request.Query.TryGetValue("lang", out var d)) return next();
                var kod = Kultur(d.ToString());
                if (kod is not null) (cerezYaz ?? StandartCerezYaz)(ctx, kod);
                // Always redirects when lang is present, even if the value maps to no culture; the
                // cookie is just not written then. Stripping lang from the target query prevents a
                // redirect loop. Leading slashes fold into one, so "//host/x" stays a local path.
                ctx.Response.Redirect("/" + (ctx.Request.PathBase + ctx.Request.Path).ToString().TrimStart('/', '\\') + LangsizSorgu(ctx.Request.QueryString.Value));
                // next is not called, so the pipeline ends with the redirect.
                return System.Threading.Tasks.Task.CompletedTask;
            });

        /// <summary>
        /// The key is the text before the first '=', or the whole segment when it has none.
        /// </summary>
        private static string Anahtar(string parca)
        {
            var sem = parca.IndexOf('=');
            return System.Uri.UnescapeDataString(sem < 0 ? parca : parca.Substring(0, sem));
        }
    }

    public static class CalsalorPortSecici
    {
        public const int VarsayilanAralik = 70;

        /// <summary>
        /// A port counts as free when a loopback listener can start on it; a SocketException means
        /// it is taken. Only the loopback address is tried.
        /// </summary>
        [UnsupportedOSPlatform("browser")]
        public static bool BosMu(int port)
        {
            try
            {
                using var l = new TcpListener(IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return true;
            }
            catch (SocketException) { return false; }
        }

        public static int? IlkBos(int baslangic, int adet, System.Func<int, bool> bosMu)
        {
            // Checks baslangic through baslangic+adet-1, capped at 65535: starting at 65530 with
            // 70 probes only six ports. When adet is zero or less, nothing is probed and the
            // result is null.
            for (int p = baslangic; p < baslangic + adet && p <= 65535; p++)
            {
                if (bosMu(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Both ';' and ',' separate entries, and null input gives an empty array.
        /// </summary>
        public static string[] Parcala(string urls)
            => (urls ?? "").Split(new[] { ';', ',' },
                System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

        public static string YedekUrl(string urls, System.Func<int, bool> bosMu, int aralik = VarsayilanAralik)
        {
            var ilk = Parcala(urls).FirstOrDefault();
            if (ilk is null || !ilk.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)) return null;

            var govde = ilk["http://".Length..];
            var slash = govde.IndexOf('/');
            if (slash >= 0) govde = govde[..slash];

            // The last colon must come after any ']', so "[::1]:5000" parses while "[::1]" or a
            // host with no colon returns null.
            var sonParantez = govde.LastIndexOf(']');
            var sem = govde.LastIndexOf(':');
            if (sem <= sonParantez) return null;

            var ana = govde[..sem];
            if (ana.Length == 0 ||
                !int.TryParse(govde[(sem + 1)..], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var port) ||
                port < 1 || port > 65535) return null;

            // A free configured port needs no replacement.
            if (bosMu(port)) return null;

            return IlkBos(port + 1, aralik, bosMu) is { } yeni
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"http://{ana}:{yeni}")
                : null;
        }
    }
}

namespace Calsalor.Blazor
{
    public enum GridAggregate
    {
        None = 0,
        Sum,
        Count,
        Avg,
        Min,
        Max,
    }

    public enum GridColType { Text, Number, Date }

    public interface ICalsalorDiyalogEtiketKaynagi
    {
        CalsalorDiyalogEtiketleri Getir();
    }

    public interface ICalsalorGridEtiketKaynagi
    {
        CalsalorGridEtiketleri Getir();
    }

    public interface ICalsalorGridSablonDeposu
    {
        Task<IReadOnlyList<CalsalorGridSablon>> ListeleAsync(string ekranKodu, CancellationToken ct = default);
        Task<CalsalorGridSablon> KaydetAsync(string ekranKodu, string ad, string durumJson, bool varsayilan, CancellationToken ct = default);
        Task YenidenAdlandirAsync(string ekranKodu, long id, string yeniAd, CancellationToken ct = default);
        Task VarsayilanYapAsync(string ekranKodu, long? id, CancellationToken ct = default);
        Task SilAsync(string ekranKodu, long id, CancellationToken ct = default);
    }

    public interface ICalsalorMarkaBaglami
    {
        CalsalorMarka Aktif { get; }
        string UrunAdi(string urun);
    }

    public enum CalsalorTemizlikIslemi
    {
        SatirSonu = 0, Sekme, BolunmezBosluk, SifirGenislik, Bom,
        YumusakTire, KontrolKarakteri, BasSonBosluk, CiftBosluk, AraBosluk,
        AkilliTirnak, UzunTire, ExcelMetinIsareti, BuyukHarf, ExcelTarihSeri,
        TarihBicimi, SayiBicimi,
    }

    /// <summary>
    /// Yok is the zero value, which a default-initialized field of this type holds.
    /// </summary>
    public enum CalsalorGirdiHatasi
    {
        Yok = 0, BilimselGosterim, KimlikKarakter, KimlikBastakiSifir,
        KimlikUzunluk, VknSaglama, TcknSaglama, IbanGecersiz,
        EpostaGecersiz, SayiGecersiz, TarihGecersiz,
    }

    public enum CalsalorAlanTuru { TekSatir = 0, CokSatir, Kimlik, Iban, Sayi, Tarih, Eposta, Kod }

    public enum CalsalorAralik { Bugun = 0, BuHafta, BuAy, BuYil, Tumu }

    public enum CalsalorColFilterKind { Text = 0, Set, Date }

    public enum CalsalorToastKind { Info = 0, Success, Warning, Error }
}
