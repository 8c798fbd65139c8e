/*
 * Builds the column set for a grid of exchange-rate rows in a fixed order: bulletin date, code,
 * name, unit, the four forex and banknote buying/selling rates, and the cross rate against USD.
 * Each column pairs a localized title and a formatted Text with a raw Value. Only the date and
 * code columns get filters. Every column except date and code is marked not groupable. The date
 * column starts hidden unless dateVisible is true, and the cross-rate column always starts hidden.
 */
using System.Globalization;
using Calsalor.Blazor;
using Microsoft.Extensions.Localization;
using TcmbKur.App.Resources;
using TcmbKur.Core.Data;

namespace TcmbKur.App.Components.Shared;

/// <summary>
/// Kur grid kolon seti (Tarih/Kod/.../CaprazUsd kolonlari).
/// Tarih kolonu, dateVisible false ise varsayilan olarak gizlenir.
/// </summary>
public static class RateColumns
{
    /// <summary>CalsalorColumn&lt;KurSatirKaydi&gt; listesi uretir.</summary>
    public static List<CalsalorColumn<KurSatirKaydi>> Build(IStringLocalizer<AppStrings> L, bool dateVisible)
    {
        // Turkish culture makes rate text use a comma decimal separator whatever the server
        // culture is.
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // A zero rate shows as a dash. Other values get at most four decimals with trailing zeros
        // dropped, so 34.5000 prints as 34,5 and 1.23456 as 1,2346.
        string Rate(decimal d) => d == decimal.Zero ? "-" : d.ToString("0.####", tr);

        // The collection expression creates a new list on every call, so a caller can change it
        // without affecting other callers.
        return
        [
            new CalsalorColumn<KurSatirKaydi>
            {
                // Value turns the DateOnly into a midnight DateTime to match the Date column type.
                // Text uses the dd.MM.yyyy pattern, whose dots are literal, so the separator does
                // not change with culture.
                Key = "Tarih", Title = L["Rates.BulletinDate"], Width = "120px",
                Type = GridColType.Date, Format = "dd.MM.yyyy", Filter = CalsalorColFilterKind.Date,
                Text = r => r.BultenTarihi.ToString("dd.MM.yyyy"),
                Value = r => r.BultenTarihi.ToDateTime(TimeOnly.MinValue),
                DefaultHidden = !dateVisible, CssClass = "text-nowrap"
            },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "Kod", Title = L["Rates.Code"], Width = "90px",
                Filter = CalsalorColFilterKind.Text,
                FilterValue = r => r.Kod, Text = r => r.Kod, Value = r => r.Kod,
                CssClass = "fw-semibold text-nowrap"
            },
            new CalsalorColumn<KurSatirKaydi> { Key = "Ad", Title = L["Rates.Name"], Text = r => r.Ad, Value = r => r.Ad, Gruplanabilir = false },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "Birim", Title = L["Rates.Unit"], Width = "70px",
                Type = GridColType.Number,
                Text = r => r.Birim.ToString(), Value = r => r.Birim,
                CssClass = "text-end", Gruplanabilir = false
            },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "DovizAlis", Title = L["Rates.ForexBuying"], Width = "120px",
                Type = GridColType.Number,
                Text = r => Rate(r.DovizAlis), Value = r => r.DovizAlis,
                CssClass = "text-end tabular-nums", Gruplanabilir = false
            },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "DovizSatis", Title = L["Rates.ForexSelling"], Width = "120px",
                Type = GridColType.Number,
                Text = r => Rate(r.DovizSatis), Value = r => r.DovizSatis,
                CssClass = "text-end tabular-nums", Gruplanabilir = false
            },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "EfektifAlis", Title = L["Rates.BanknoteBuying"], Width = "120px",
                Type = GridColType.Number,
                Text = r => Rate(r.EfektifAlis), Value = r => r.EfektifAlis,
                CssClass = "text-end tabular-nums", Gruplanabilir = false
            },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "EfektifSatis", Title = L["Rates.BanknoteSelling"], Width = "120px",
                Type = GridColType.Number,
                Text = r => Rate(r.EfektifSatis), Value = r => r.EfektifSatis,
                CssClass = "text-end tabular-nums", Gruplanabilir = false
            },
            new CalsalorColumn<KurSatirKaydi>
            {
                Key = "CaprazUsd", Title = L["Rates.CrossUsd"], Width = "110px",
                Type = GridColType.Number,
                Text = r => Rate(r.CaprazUsd), Value = r => r.CaprazUsd,
                CssClass = "text-end tabular-nums", DefaultHidden = true, Gruplanabilir = false
            }
        ];
    }
}
