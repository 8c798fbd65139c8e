using TcmbKur.Core.Kur;
using TcmbKur.Core.Logo;

namespace TcmbKur.App.Services;

/// <summary>
/// Sapmalı kur satırının tek satırlık okunur özeti (beklenen değer, Logo'daki değer ve
/// işaretli sapma).
/// </summary>
public static class LogoFarkMetni
{
    /// <summary>
    /// Up to six decimals with trailing zeros dropped: 38.2000 prints as 38.2, and 38.1234567 as
    /// 38.123457.
    /// </summary>
    private const string Sayi = "0.######";
    /// <summary>
    /// The three sections give a signed sign for each case: 0.1 becomes "+0.1", -0.05 becomes
    /// "-0.05", and zero prints as "0". The decimal separator follows the culture passed in.
    /// </summary>
    private const string Sapma = "+0.######;-0.######;0";

    /// <summary>
    /// <c>R3 TCMB (efektif satış) · beklenen 38.2000 · Logo 38.3000 (+0.1)</c> biçiminde;
    /// etiketler ve kaynak adı çağıranın dilinde verilir.
    /// </summary>
    public static string Satir(LogoKurFark f, Func<KurKaynak, string> ad,
        string beklenenEtiket, string logoEtiket, IFormatProvider kultur)
        => $"R{f.Sutun} {ad(f.Kaynak)} · {beklenenEtiket} {f.Beklenen.ToString(Sayi, kultur)} · " +
           $"{logoEtiket} {f.Logo.ToString(Sayi, kultur)} ({f.Sapma.ToString(Sapma, kultur)})";

    /// <summary>
    /// Tüm farkların ayraçla birleştirilmiş listesi; aynı etiketlerle.
    /// </summary>
    public static string Tam(IReadOnlyList<LogoKurFark> farklar, Func<KurKaynak, string> ad,
        string beklenenEtiket, string logoEtiket, IFormatProvider kultur)
        => string.Join("  |  ", farklar.Select(f => Satir(f, ad, beklenenEtiket, logoEtiket, kultur)));
}
