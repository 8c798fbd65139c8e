using System.Collections.Generic;
using TcmbKur.Core.Lisans;

namespace TcmbKur.App.Health;

/// <summary>
/// <c>/health</c> yanıtı için anahtar sayısı sabit (durum, kaynak, not) lisans özeti.
/// </summary>
public static class LisansSaglik
{
    /// <summary>Lisans durumunun beklendiği en uzun süre.</summary>
    public static readonly System.TimeSpan Bekleme = System.TimeSpan.FromSeconds(2);

    /// <summary>
    /// Notes longer than 120 characters are cut to their first 120. For example, a 200-character
    /// reason keeps only characters 0 to 119.
    /// </summary>
    private const int KisaltUzunlugu = 120;

    public static async Task<IReadOnlyDictionary<string, string>> OzetAsync(
        ILicenseGate kapi,
        CancellationToken ct,
        TimeSpan? bekleme = null)
    {
        try
        {
            var durum = await kapi.GetStateAsync(ct).WaitAsync(bekleme ?? Bekleme, ct);
            return Ozet(durum);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // If the caller's token was cancelled, the exception propagates. A WaitAsync timeout
            // is reported as "bekleniyor". Any other failure is reported as "hata", including a
            // cancellation that did not come from the caller's token.
            return Sozluk(ex is TimeoutException ? "bekleniyor" : "hata", "none", ex.GetType().Name);
        }
    }

    /// <summary>
    /// ModulKodu is used only when Neden is null.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Ozet(LisansBilgisi b) =>
        Sozluk(b.State.ToString(), b.Deneme ? "deneme" : "lisans", Kisalt(b.Neden ?? b.ModulKodu));

    private static Dictionary<string, string> Sozluk(string durum, string kaynak, string not) =>
        new(StringComparer.Ordinal)
        {
            ["durum"] = durum,
            ["kaynak"] = kaynak,
            ["not"] = not,
        };

    /// <summary>Neden ya da kod metni serbest biçimlidir; kısa özette uzun metin taşınmasın.</summary>
    private static string Kisalt(string s) =>
        s.Length > KisaltUzunlugu ? s[..KisaltUzunlugu] : s;
}
