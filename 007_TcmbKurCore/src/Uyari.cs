namespace TcmbKur.Core;

/// <summary>Bir sonuca eklenen uyarı: metni ve kime gideceği (müşteri/iç).</summary>
public sealed record Uyari(string Metin, UyariKapsami Kapsam = UyariKapsami.Musteri)
{
    /// <summary>Yalnız müşteriye (rapora/postaya) gidecek uyarılar.</summary>
    public static IEnumerable<Uyari> MusteriyeGidenler(IReadOnlyList<Uyari> uyarilar) =>
        uyarilar.Where(u => u.Kapsam == UyariKapsami.Musteri);

    public override string ToString() => Metin;
}
