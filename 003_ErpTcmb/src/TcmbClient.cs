using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;

namespace Erp.Tcmb;

/// <summary>Bir bülten, ham XML'i ve o bültenin indirildiği URL.</summary>
public sealed record TcmbFetchResult(TcmbBulletin Bulten, string RawXml, string Url);

/// <summary>TCMB XML uç noktalarını URL'den indirip <see cref="TcmbXmlParser"/> ile ayrıştırır — ağ erişimi gerektirir.
/// Saf ayrıştırma/üretim için <see cref="TcmbXmlParser"/> & <see cref="TcmbUrl"/> kullanın.</summary>
public interface ITcmbClient
{
    /// <summary>Belirtilen tarih için bülteni getirir. Hafta sonu/tatilde bülten olmayabileceği için veri
    /// yoksa <c>null</c> döner; istisna yalnız gerçek erişim hatalarında atılır.</summary>
    Task<TcmbFetchResult?> FetchAsync(DateOnly tarih, CancellationToken ct);

    /// <summary>Hedef tarih için en çok <paramref name="lookbackDays"/> gün geriye giderek ilk bulunan bülteni arar.</summary>
    Task<TcmbFetchResult?> FetchForTargetAsync(DateOnly hedef, int lookbackDays, CancellationToken ct);
}

/// <summary>TCMB kur XML'ini indirip ayrıştırır. Ağ erişimi gerektirir; bu yüzden async'tir. Saf ayrıştırma
/// için <see cref="TcmbXmlParser"/> kullanın.</summary>
public sealed class TcmbHttpClient : ITcmbClient
{
    private readonly HttpClient _http;

    /// <param name="http">Dışarıdan verilen <see cref="HttpClient"/> — test edilebilirlik için.</param>
    public TcmbHttpClient(HttpClient http) => _http = http;

    public async Task<TcmbFetchResult?> FetchAsync(DateOnly tarih, CancellationToken ct)
    {
        var url = TcmbUrl.ForDate(tarih);
        // Reading only the headers first lets a 404 return null without downloading a body. The
        // using disposes the response on every path.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

        // Hafta sonu / tatil günlerinde TCMB XML dosyası olmayabilir — bu "gerçek hata" değil, "veri yok".
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;

        // Any failure status other than 404 throws here, so only a successful body reaches the
        // parser.
        resp.EnsureSuccessStatusCode();
        var xml = await resp.Content.ReadAsStringAsync(ct);
        // A malformed body throws FormatException or an XML exception from Parse rather than
        // returning null, so it is not treated as a missing day.
        return new TcmbFetchResult(TcmbXmlParser.Parse(xml), xml, url);
    }

    public Task<TcmbFetchResult?> FetchForTargetAsync(DateOnly hedef, int lookbackDays, CancellationToken ct)
        => FetchForTargetAsync(this, hedef, lookbackDays, ct);

    /// <summary>Aramaya hedef tarihten bir gün önce başlar.</summary>
    public static Task<TcmbFetchResult?> FetchForTargetAsync(ITcmbClient client, DateOnly hedef, int lookbackDays, CancellationToken ct)
        => FetchForTargetAsync(client, hedef, lookbackDays, 1, ct);

    /// <summary>Hedef tarihten <paramref name="ilkGeri"/> (0 veya 1) gün geriden başlayıp en çok
    /// <paramref name="lookbackDays"/> (1–60) ardışık önceki günü dener; ilk bulunan bülteni döndürür.</summary>
    /// <remarks>
    /// <b>404 bir istisna değildir:</b> bülten yayımlanmamışsa o gün atlanır; hiçbiri bulunamazsa <c>null</c> döner.
    /// </remarks>
    public static async Task<TcmbFetchResult?> FetchForTargetAsync(ITcmbClient client, DateOnly hedef, int lookbackDays, int ilkGeri, CancellationToken ct)
    {
        // lookbackDays outside 1–60 is clamped, so zero or a negative value still tries one day.
        // ilkGeri is forced to 0 or 1. For example, a Monday target with ilkGeri 1 and max 3 tries
        // Sunday, Saturday and then Friday.
        var max = Math.Clamp(lookbackDays, 1, 60);
        var bas = Math.Clamp(ilkGeri, 0, 1);
        for (var i = bas; i < bas + max; i++)
        {
            // Cancellation is checked before each day's request, so a long search can stop between
            // attempts and not only inside a request.
            ct.ThrowIfCancellationRequested();
            // Each day is asked for separately through the interface, so any ITcmbClient can
            // supply the 404-as-null behaviour this loop relies on.
            var sonuc = await client.FetchAsync(hedef.AddDays(-i), ct);
            if (sonuc is not null) return sonuc;
        }
        // Reaching this point means every day in the window returned null. Errors other than a
        // missing bulletin propagate out of FetchAsync instead.
        return null;
    }
}

/// <summary>TCMB günlük döviz kuru XML'ini ayrıştırır. Saf — ağ erişimi yoktur.</summary>
public static class TcmbXmlParser
{
    /// <summary>XML metninden <see cref="TcmbBulletin"/> üretir.</summary>
    public static TcmbBulletin Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) throw new FormatException("TCMB XML boş.");

        var doc = XDocument.Parse(xml);
        var root = doc.Root ?? throw new FormatException("TCMB XML kök öğesi yok.");
        // Only the local name is compared, so a namespace on the root element is accepted.
        if (root.Name.LocalName != "Tarih_Date")
            throw new FormatException("Beklenmeyen kök öğe: " + root.Name.LocalName);

        // A missing date attribute is fatal, but a missing Bulten_No becomes an empty string.
        var tarih = ParseTarih((string?)root.Attribute("Tarih") ?? throw new FormatException("Tarih özniteliği yok."));
        var bultenNo = ((string?)root.Attribute("Bulten_No") ?? "").Trim();

        var kurlar = new List<TcmbRate>();
        foreach (var c in root.Elements("Currency"))
        {
            // Eski (CurrencyCode) ve yeni (Kod) her iki şema da desteklenir.
            var kod = ((string?)c.Attribute("Kod") ?? (string?)c.Attribute("CurrencyCode") ?? "").Trim();
            // Currency elements with no code in either schema are dropped silently.
            if (kod.Length == 0) continue;

            // Unit is parsed as a decimal and then cast to int, so a fractional value is
            // truncated. A missing or unreadable unit becomes 1, which leaves BirimeBol a no-op.
            kurlar.Add(new TcmbRate(
                Kod: kod,
                // Türkçe ad "Isim", İngilizce ad "CurrencyName" öğesindedir.
                Ad: Text(c, "Isim"),
                AdEn: Text(c, "CurrencyName"),
                Birim: (int)Num(c, "Unit", 1m),
                DovizAlis: Num(c, "ForexBuying"),
                DovizSatis: Num(c, "ForexSelling"),
                EfektifAlis: Num(c, "BanknoteBuying"),
                EfektifSatis: Num(c, "BanknoteSelling"),
                CaprazUsd: Num(c, "CrossRateUSD")));
        }
        return new TcmbBulletin(tarih, bultenNo, kurlar);
    }

    /// <summary>TCMB tarih biçimi "dd.MM.yyyy" (InvariantCulture).</summary>
    public static DateOnly ParseTarih(string s) =>
        DateOnly.ParseExact(s.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None);

    private static string Text(XElement c, string name) =>
        (c.Element(name)?.Value ?? "").Trim();

    private static decimal Num(XElement c, string name, decimal @default = 0m)
    {
        var raw = c.Element(name)?.Value?.Trim();
        // Missing or blank elements give the default (0 unless stated), so a 0 rate can mean that
        // no value was published.
        if (string.IsNullOrEmpty(raw)) return @default;
        // TCMB sayıları nokta ondalık ayırıcı kullanır; ayrıştırılamayan değer varsayılana düşer.
        return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : @default;
    }
}
