/*
 * Turns the result of one rate run into outputs: a subject line, an error sentence, an HTML
 * summary, a semicolon-separated CSV with a UTF-8 BOM, and a column/row table. Each output reads
 * the same parts of the result: the request's target date, the optional bulletin, the summary
 * counts and the list of written rates. Dates are written as dd.MM.yyyy with invariant culture,
 * while rate numbers use Turkish culture, so 36.5 becomes "36,5".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Erp.Tcmb;

namespace TcmbKur.Core.Kur;

public static class KurReportBuilder
{
    /// <summary>
    /// Turkish culture uses a comma as the decimal separator, so numbers never clash with the CSV's
    /// semicolon delimiter.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Konu çözümü: {tarih} = hedef tarih, {bulten} = bültenin gerçek tarihi, {bultenNo} = bülten no.</summary>
    public static string Konu(string sablon, DateOnly hedef, TcmbBulletin? bulten)
        => (string.IsNullOrWhiteSpace(sablon) ? "TCMB Kurları — {tarih} (Bülten {bultenNo})" : sablon)
            .Replace("{tarih}", hedef.ToString("dd.MM.yyyy", Inv))
            .Replace("{bulten}", bulten?.Tarih.ToString("dd.MM.yyyy", Inv) ?? "-")
            .Replace("{bultenNo}", bulten?.BultenNo ?? "-");

    /// <summary>
    /// Builds one page with inline styles: a title, a summary line, an optional error, the warnings
    /// meant for customers and, when rates were written, a rate table.
    /// </summary>
    public static string Html(KurCalismaSonucu s)
    {
        var o = s.Ozet;
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\"><style>\r\n" +
                  "body{font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#1f2937;margin:0;padding:16px;background:#f8fafc}\r\n" +
                  ".card{background:#fff;border:1px solid #e5e7eb;border-radius:10px;padding:20px;max-width:860px;margin:0 auto}\r\n" +
                  "h1{font-size:18px;margin:0 0 4px}.sub{color:#6b7280;font-size:13px;margin-bottom:16px}\r\n" +
                  "table{border-collapse:collapse;width:100%;font-size:13px}th,td{padding:6px 8px;border-bottom:1px solid #e5e7eb;text-align:right}\r\n" +
                  "th{background:#f1f5f9;text-transform:uppercase;font-size:11px;letter-spacing:.04em;color:#475569}\r\n" +
                  "td:first-child,th:first-child,td:nth-child(2),th:nth-child(2){text-align:left}\r\n" +
                  ".ok{color:#15803d}.err{color:#b91c1c;font-weight:600}.warn{color:#b45309}.foot{color:#9ca3af;font-size:12px;margin-top:16px}\r\n" +
                  "</style></head><body><div class=\"card\">");
        sb.Append($"<h1>TCMB Kurları — {s.Istek.HedefTarih.ToString("dd.MM.yyyy", Inv)}</h1>");
        // The bulletin date and number fall back to "-" when no bulletin was obtained; the counts
        // come straight from the summary.
        sb.Append($"<div class=\"sub\">Bülten: {(s.Bulten == null ? "-" : E(s.Bulten.Tarih.ToString("dd.MM.yyyy", Inv)))} · No: {E(o.BultenNo ?? "-")} · " +
                  $"Firma: {o.FirmaSayisi} · Eklenen: <span class=\"ok\">{o.Eklenen}</span> · Güncellenen: {o.Guncellenen}");
        // The completed count appears only when it is above zero.
        if (o.Tamamlanan > 0) sb.Append($" · Eksiği tamamlanan: <span class=\"ok\">{o.Tamamlanan}</span>");
        sb.Append($" · Atlanan: {o.Atlanan}</div>");
        // The text comes from HataMetni, a fixed sentence, so it needs no encoding; the raw error
        // in the summary is not printed.
        if (o.Hata != null) sb.Append($"<p class=\"err\">{HataMetni(s)}</p>");
        // Only warnings that Uyari.MusteriyeGidenler passes are shown, each HTML-encoded.
        foreach (var u in Uyari.MusteriyeGidenler(o.Uyarilar))
            sb.Append($"<p class=\"warn\">⚠ {E(u.Metin)}</p>");
        // With no written rates the table is left out rather than rendered empty.
        if (s.YazilanKurlar.Count > 0)
        {
            sb.Append("<table><thead><tr><th>Kod</th><th>Ad</th><th>Birim</th><th>Döviz Alış</th><th>Döviz Satış</th><th>Efektif Alış</th><th>Efektif Satış</th></tr></thead><tbody>");
            foreach (var k in s.YazilanKurlar)
                sb.Append($"<tr><td>{E(k.Kod)}</td><td>{E(k.Ad)}</td><td>{k.Birim}</td><td>{F(k.DovizAlis)}</td><td>{F(k.DovizSatis)}</td><td>{F(k.EfektifAlis)}</td><td>{F(k.EfektifSatis)}</td></tr>");
            sb.Append("</tbody></table>");
        }
        // The footer stamp uses the local clock at build time, not the bulletin date.
        sb.Append($"<div class=\"foot\">TcmbKur · Logo ERP için TCMB kur servisi · {DateTime.Now.ToString("dd.MM.yyyy HH:mm", Inv)}</div>");
        sb.Append("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one line per written rate, repeating the date and bulletin columns on each line.
    /// Numbers use Tr with the default format, so unlike F a zero stays "0" and every decimal digit
    /// is kept.
    /// </summary>
    public static byte[] Csv(KurCalismaSonucu s)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("HedefTarih;BultenTarihi;BultenNo;Kod;Ad;Birim;DovizAlis;DovizSatis;EfektifAlis;EfektifSatis");
        foreach (var k in s.YazilanKurlar)
            sb.Append(s.Istek.HedefTarih.ToString("dd.MM.yyyy", Inv)).Append(';')
              .Append(s.Bulten?.Tarih.ToString("dd.MM.yyyy", Inv) ?? "").Append(';')
              .Append(Q(s.Bulten?.BultenNo ?? "")).Append(';')
              .Append(Q(k.Kod)).Append(';').Append(Q(k.Ad)).Append(';').Append(k.Birim).Append(';')
              .Append(k.DovizAlis.ToString(Tr)).Append(';').Append(k.DovizSatis.ToString(Tr)).Append(';')
              .Append(k.EfektifAlis.ToString(Tr)).Append(';').Append(k.EfektifSatis.ToString(Tr))
              .AppendLine();
        // UTF-8 BOM: Excel Türkçe karakterleri doğru açsın.
        return [.. System.Text.Encoding.UTF8.GetPreamble(), .. System.Text.Encoding.UTF8.GetBytes(sb.ToString())];
    }

    /// <summary>Elektronik tablo çıktısı için kolonlar ve satırlar; yazılan kur yoksa satır listesi boş.</summary>
    public static (IReadOnlyList<string> Kolonlar, IReadOnlyList<string[]> Satirlar) Tablo(KurCalismaSonucu s)
    {
        var kolonlar = new[]
        {
            "Hedef Tarih", "Bülten Tarihi", "Bülten No", "Kod", "Ad", "Birim",
            "Döviz Alış", "Döviz Satış", "Efektif Alış", "Efektif Satış",
        };
        // Builds one string row per written rate, in the same order as the column names; with no
        // rates the list is empty.
        var satirlar = s.YazilanKurlar.Select(k => new[]
        {
            s.Istek.HedefTarih.ToString("dd.MM.yyyy", Inv),
            s.Bulten?.Tarih.ToString("dd.MM.yyyy", Inv) ?? "", s.Bulten?.BultenNo ?? "",
            k.Kod, k.Ad, k.Birim.ToString(Inv),
            F(k.DovizAlis), F(k.DovizSatis), F(k.EfektifAlis), F(k.EfektifSatis),
        }).ToList();
        return (kolonlar, satirlar);
    }

    /// <summary>
    /// A non-null bulletin means the download succeeded, so the failure is placed in the Logo
    /// transfer; otherwise it is placed in the download.
    /// </summary>
    public static string HataMetni(KurCalismaSonucu s)
        => s.Bulten != null ? "TCMB kurları indirildi ancak Logo'ya aktarılırken hata oluştu." : "TCMB kurları indirilemedi, hata oluştu.";

    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// Zero shows as "-"; other values are rounded to at most four decimals without trailing zeros,
    /// e.g. 1.234567 gives "1,2346" and 36.50 gives "36,5".
    /// </summary>
    private static string F(decimal d) => d == 0 ? "-" : d.ToString("0.####", Tr);
    /// <summary>
    /// Quotes a field only when it holds a semicolon or a double quote, doubling inner quotes: A"B
    /// becomes "A""B".
    /// </summary>
    private static string Q(string s) => s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
}
