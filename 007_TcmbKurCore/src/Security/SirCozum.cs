namespace TcmbKur.Core.Security;

/// <summary>
/// Korunan bir değerin çözüm sonucu. Yok ve Cozulemedi'de <see cref="Deger"/> boş metindir.
/// </summary>
public sealed record SirCozum(SirDurumu Durum, string Deger)
{
    public static readonly SirCozum Yok = new(SirDurumu.Yok, "");
    public static readonly SirCozum Cozulemedi = new(SirDurumu.Cozulemedi, "");

    public static SirCozum Basarili(string deger) => new(SirDurumu.Cozuldu, deger ?? "");

    /// <summary>Çözülmüş, boş olmayan bir değer var.</summary>
    public bool Var => Durum == SirDurumu.Cozuldu && Deger.Length > 0;

    /// <summary>Kayıtlı değer var ama çözülemedi (ör. anahtar halkası değişti).</summary>
    public bool Bozuk => Durum == SirDurumu.Cozulemedi;

    // Değer günlüğe düşmesin.
    public override string ToString() => Durum.ToString();
}
