/*
 * Measures whether the TCMB bulletin can be fetched under a given proxy decision, in three timed
 * steps: name resolution, a raw TCP connection and an HTTP GET of the bulletin. When a manual
 * proxy is in force, the first two steps target the proxy host and port instead of TCMB. Only the
 * HTTP step decides success; the earlier steps are diagnostic. Each step catches its own exception
 * and records it as a failed step.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Erp.Tcmb;

namespace TcmbKur.Core.Net;

/// <summary>Erişim testinin bir adımı.</summary>
public sealed record ErisimAdimi(string Ad, ErisimDurum Durum, long Ms, string Cumle);

/// <summary>Erişim testinin sonucu: bülten isteği geçtiyse başarılı.</summary>
public sealed record ErisimSonucu(bool Basarili, string Ozet, IReadOnlyList<ErisimAdimi> Adimlar);

/// <summary>
/// TCMB'ye erişimi verilen vekil kararıyla ölçer: ad çözümleme, bağlantı (vekile ya da TCMB'ye) ve
/// bülten isteği.
/// </summary>
public static class ErisimTesti
{
    /// <summary>
    /// Each step gets its own 15-second limit, so a full test can take about 45 seconds.
    /// </summary>
    private static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(15);

    public static async Task<ErisimSonucu> OlcAsync(VekilKarari karar)
    {
        var adimlar = new List<ErisimAdimi>();
        var hedef = new Uri(TcmbUrl.Today);
        var vekilli = karar.ElleYururlukte;
        // With a manual proxy, resolution and connection test the proxy, e.g. its host on port
        // 8080, not TCMB itself.
        var host = vekilli ? karar.Adres!.Host : hedef.Host;
        var port = vekilli ? karar.Adres!.Port : hedef.Port;

        var sw = Stopwatch.StartNew();
        var cozuldu = false;
        try
        {
            using var cts = new CancellationTokenSource(ZamanAsimi);
            var adresler = await Dns.GetHostAddressesAsync(host, cts.Token);
            // An empty address list counts as failure even when no exception is thrown.
            cozuldu = adresler.Length > 0;
            // Only the first three resolved addresses appear in the sentence.
            adimlar.Add(new("Ad çözümleme", cozuldu ? ErisimDurum.Basarili : ErisimDurum.Basarisiz, sw.ElapsedMilliseconds,
                cozuldu ? $"{host} → {string.Join(", ", adresler.Take(3).Select(a => a.ToString()))}" : $"{host} çözülemedi."));
        }
        catch (Exception ex)
        {
            adimlar.Add(new("Ad çözümleme", ErisimDurum.Basarisiz, sw.ElapsedMilliseconds, $"{host} çözülemedi: {ex.Message}"));
        }

        if (cozuldu)
        {
            // Restarting the stopwatch makes each step's Ms report only that step's duration.
            sw.Restart();
            try
            {
                using var cts = new CancellationTokenSource(ZamanAsimi);
                using var soket = new TcpClient();
                await soket.ConnectAsync(host, port, cts.Token);
                adimlar.Add(new("Bağlantı", ErisimDurum.Basarili, sw.ElapsedMilliseconds,
                    $"{host}:{port} bağlantısı açıldı" + (vekilli ? " (vekil)." : ".")));
            }
            catch (Exception ex)
            {
                adimlar.Add(new("Bağlantı", ErisimDurum.Basarisiz, sw.ElapsedMilliseconds, $"{host}:{port} bağlanılamadı: {ex.Message}"));
            }
        }
        else
        {
            // Without a resolved name the connection step is recorded as skipped with 0 ms rather
            // than failed.
            adimlar.Add(new("Bağlantı", ErisimDurum.Atlandi, 0, "Ad çözülemediği için denenmedi."));
        }

        sw.Restart();
        bool basarili;
        try
        {
            using var handler = new SocketsHttpHandler();
            // The HTTP step applies the proxy decision to its own handler, so it runs whatever the
            // TCP step found.
            VekilSunucu.Uygula(handler, karar);
            using var http = new HttpClient(handler) { Timeout = ZamanAsimi };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TcmbKur/1.0 (+ERP Standardi)");
            using var yanit = await http.GetAsync(hedef);
            // The body is read in full only to report its byte count.
            var govde = await yanit.Content.ReadAsByteArrayAsync();
            // A response with a non-2xx status still counts as failure.
            basarili = yanit.IsSuccessStatusCode;
            adimlar.Add(new("Bülten isteği", basarili ? ErisimDurum.Basarili : ErisimDurum.Basarisiz, sw.ElapsedMilliseconds,
                $"HTTP {(int)yanit.StatusCode} {yanit.ReasonPhrase}, {govde.Length} bayt."));
        }
        catch (Exception ex)
        {
            basarili = false;
            // An inner message is appended, e.g. a socket error carried inside an
            // HttpRequestException.
            adimlar.Add(new("Bülten isteği", ErisimDurum.Basarisiz, sw.ElapsedMilliseconds,
                ex.InnerException is { } ic ? $"{ex.Message} ({ic.Message})" : ex.Message));
        }

        // On failure the decision's own warning, if any, is added to the summary.
        var ozet = basarili
            ? $"TCMB bülteni alınabiliyor — {karar.Ozet}."
            : $"TCMB bülteni alınamadı — {karar.Ozet}." + (karar.Uyari is { } u ? " " + u : "");
        return new ErisimSonucu(basarili, ozet, adimlar);
    }
}
