namespace TcmbKur.Core.Lisans;

/// <summary>
/// Lisansla ilgili sabit adresler. Teklif adresi açılışta <c>Lisans:TeklifUrl</c> ayarından gelir.
/// </summary>
public static class LisansSabitleri
{
    public const string VarsayilanTeklifUrl = "https://lisans.uretici.example/teklif?urun=TCMBKUR";

    /// <summary>"Teklif al" bağlantısının adresi.</summary>
    public static string TeklifUrl { get; private set; } = VarsayilanTeklifUrl;

    /// <summary>Boş değer varsayılanı geri getirir.</summary>
    public static void TeklifUrlAyarla(string? url) =>
        TeklifUrl = string.IsNullOrWhiteSpace(url) ? VarsayilanTeklifUrl : url.Trim();
}
