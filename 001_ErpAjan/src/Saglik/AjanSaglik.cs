/*
 * Maps an anonymous GET endpoint that reports database reachability and license state as one JSON
 * object. The handler probes the database only when SQL is configured. It then asks the license
 * service with a three-second cap and folds both results into a summary status.
 */
using Erp.Ajan.Lisans;
using Erp.Ajan.Veri;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Erp.Ajan.Saglik;

/// <summary>
/// Sağlık ucu: veritabanı ve lisans durumunu döndürür.
///
/// Yetki dışı; kimlik doğrulaması olmadan erişilebilir.
/// </summary>
public static class AjanSaglik
{
    public static IEndpointConventionBuilder MapAjanHealthz(
        this IEndpointRouteBuilder app, string yol = "/healthz")
        => app.MapGet(yol, async (
                AjanSecenekleri s, AjanSql sql, IAjanBaglanti b, IAjanLisans lisans, CancellationToken ct) =>
        {
            string db;
            if (!sql.Yapilandirildi)
                db = "yapilandirilmamis";
            else
            {
                var hata = await AjanSql.DeneAsync(b.BaglantiDizesi, ct);
                db = hata is null ? "ok" : "hata";
            }

            // Lisans sunucusu yanıt vermezken bu uç takılmamalı: en fazla üç saniye
            // beklenir, sonra "bekleniyor" durumu döner.
            AjanLisansDurumu l;
            // A timeout yields an invalid "bekleniyor" state with no modules, so the endpoint
            // still answers. Cancellation of ct is not caught and propagates.
            try { l = await lisans.DurumAsync(ct).WaitAsync(TimeSpan.FromSeconds(3), ct); }
            catch (TimeoutException) { l = new AjanLisansDurumu("bekleniyor", false, [], null); }

            // The top-level durum maps a reachable database to ok, an unconfigured one to kurulum
            // and any failed probe to db-hata, regardless of the license result.
            return Results.Json(new
            {
                uygulama = s.UrunKodu,
                surum = s.SurumMetni(),
                durum = db == "ok" ? "ok" : db == "yapilandirilmamis" ? "kurulum" : "db-hata",
                db,
                lisans = new { durum = l.Durum, gecerli = l.Gecerli, acikModuller = l.AcikModuller },
                zaman = DateTimeOffset.Now,
            });
        })
        .AllowAnonymous();
}
