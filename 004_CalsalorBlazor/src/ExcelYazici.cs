/*
 * Builds XLSX workbooks in memory with ClosedXML and returns their bytes. Yaz writes plain text
 * rows; YazFormatli writes number or text cells and styles non-data rows by their type. Both use
 * Baslik for a bold, frozen header on row 1, place data from row 2, and finish with Bitir, which
 * sets column widths and saves.
 */
using ClosedXML.Excel;

namespace Calsalor.Blazor;

/// <summary>XLSX üretici (ClosedXML): düz tablo ve gruplu/toplamlı biçimli tablo.</summary>
public static class ExcelYazici
{
    public enum ExcelSatirTipi { GrupBaslik, GrupToplam, Veri, GenelToplam }

    /// <summary>Metin ya da sayı hücresi; ikisi de null ise boş.</summary>
    public sealed record ExcelHucre(string? Metin, decimal? Sayi);

    public sealed record ExcelSatir(ExcelSatirTipi Tip, int Level, IReadOnlyList<ExcelHucre> Hucreler);

    /// <summary>
    /// Thousands separator with two to four decimals: 1234.5 shows as 1,234.50 and 0.12345 as
    /// 0.1235.
    /// </summary>
    private const string SayiBicimi = "#,##0.00##";

    /// <summary>Başlık satırı + metin satırları.</summary>
    public static byte[] Yaz(string title, IReadOnlyList<string> header, IReadOnlyList<string[]> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SayfaAdi(title));
        Baslik(ws, header);
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 2, c + 1).SetValue(rows[r][c] ?? "");
        return Bitir(wb, ws, header.Count);
    }

    /// <summary>Sayı kolonları sayı hücresi olur; grup başlığı/toplamı ve genel toplam kalın.</summary>
    public static byte[] YazFormatli(string title, IReadOnlyList<(string Title, bool IsNumber)> kolonlar, IReadOnlyList<ExcelSatir> satirlar)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SayfaAdi(title));
        Baslik(ws, kolonlar.Select(k => k.Title).ToList());
        for (var r = 0; r < satirlar.Count; r++)
        {
            var s = satirlar[r];
            for (var c = 0; c < s.Hucreler.Count; c++)
            {
                var h = s.Hucreler[c];
                var cell = ws.Cell(r + 2, c + 1);
                // Sayi takes precedence over Metin when both are set; a cell with neither stays
                // empty.
                if (h.Sayi is { } n)
                {
                    cell.SetValue(n);
                    cell.Style.NumberFormat.Format = SayiBicimi;
                }
                else if (h.Metin != null) cell.SetValue(h.Metin);
            }
            if (s.Tip == ExcelSatirTipi.Veri) continue;
            // Styling spans the header's column count, with a minimum of one, so a summary row is
            // formatted across the full table width even if it has fewer cells.
            var aralik = ws.Range(r + 2, 1, r + 2, Math.Max(1, kolonlar.Count));
            aralik.Style.Font.Bold = true;
            if (s.Tip == ExcelSatirTipi.GrupBaslik) aralik.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF2F7");
            if (s.Tip == ExcelSatirTipi.GrupToplam) aralik.Style.Font.Italic = true;
            if (s.Tip == ExcelSatirTipi.GenelToplam) aralik.Style.Border.TopBorder = XLBorderStyleValues.Thin;
        }
        return Bitir(wb, ws, kolonlar.Count);
    }

    private static void Baslik(IXLWorksheet ws, IReadOnlyList<string> header)
    {
        for (var c = 0; c < header.Count; c++) ws.Cell(1, c + 1).SetValue(header[c] ?? "");
        if (header.Count == 0) return;
        var r = ws.Range(1, 1, 1, header.Count);
        r.Style.Font.Bold = true;
        r.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE3EA");
        ws.SheetView.FreezeRows(1);
    }

    private static byte[] Bitir(XLWorkbook wb, IXLWorksheet ws, int kolon)
    {
        // Yazı tipi ölçümüne dayanmadan kaba genişlik: en uzun metin (8-60 karakter).
        for (var c = 1; c <= kolon; c++)
        {
            // Width is the longest formatted text in the column, header included, plus two,
            // clamped to 8–60. A 70-character value gives 60, and a column with no used cells
            // gives 10.
            var en = ws.Column(c).CellsUsed().Select(x => x.GetFormattedString().Length).DefaultIfEmpty(8).Max();
            ws.Column(c).Width = Math.Clamp(en + 2, 8, 60);
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>Excel sayfa adı: yasak karakterler atılır, en çok 31 karakter.</summary>
    private static string SayfaAdi(string? ad)
    {
        // Removes the characters Excel forbids in sheet names, then trims apostrophes and spaces
        // from the ends. For example, "Q1/Q2: 'Sales'" becomes "Q1Q2 'Sales".
        var s = new string((ad ?? "").Where(ch => ch is not ('[' or ']' or ':' or '*' or '?' or '/' or '\\')).ToArray()).Trim('\'', ' ');
        if (s.Length == 0) s = "Sayfa1";
        return s.Length > 31 ? s[..31] : s;
    }
}
