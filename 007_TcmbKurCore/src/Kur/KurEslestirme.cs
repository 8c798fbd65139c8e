namespace TcmbKur.Core.Kur;

/// <summary>
/// Logo'nun dört kur kolonuna (RATES1..4) hangi TCMB kurunun yazılacağı. Metin biçimi
/// "DA,DS,EA,ES" (Döviz Alış, Döviz Satış, Efektif Alış, Efektif Satış).
/// </summary>
public sealed record KurEslestirme(KurKaynak Kaynak1, KurKaynak Kaynak2, KurKaynak Kaynak3, KurKaynak Kaynak4)
{
    public static readonly KurEslestirme Varsayilan =
        new(KurKaynak.DovizAlis, KurKaynak.DovizSatis, KurKaynak.EfektifAlis, KurKaynak.EfektifSatis);

    /// <summary>1..4 kolonunun kaynağı.</summary>
    public KurKaynak Kaynak(int slot) => slot switch
    {
        1 => Kaynak1,
        2 => Kaynak2,
        3 => Kaynak3,
        4 => Kaynak4,
        _ => throw new ArgumentOutOfRangeException(nameof(slot)),
    };

    /// <summary>"DA,DS,EA,ES" metnini çözer; eksik ya da tanınmayan kısım varsayılanı alır.</summary>
    public static KurEslestirme Coz(string? metin)
    {
        var p = (metin ?? "").Split(',', StringSplitOptions.TrimEntries);
        KurKaynak K(int i) => i < p.Length && KodCoz(p[i]) is { } k ? k : Varsayilan.Kaynak(i + 1);
        return new(K(0), K(1), K(2), K(3));
    }

    public override string ToString() => $"{Kod(Kaynak1)},{Kod(Kaynak2)},{Kod(Kaynak3)},{Kod(Kaynak4)}";

    private static KurKaynak? KodCoz(string kod) => kod.ToUpperInvariant() switch
    {
        "DA" => KurKaynak.DovizAlis,
        "DS" => KurKaynak.DovizSatis,
        "EA" => KurKaynak.EfektifAlis,
        "ES" => KurKaynak.EfektifSatis,
        _ => null,
    };

    private static string Kod(KurKaynak k) => k switch
    {
        KurKaynak.DovizAlis => "DA",
        KurKaynak.DovizSatis => "DS",
        KurKaynak.EfektifAlis => "EA",
        _ => "ES",
    };
}
