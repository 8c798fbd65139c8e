namespace Erp.Ajan.Veri;

/// <summary>Ürünün verdiği, kayıtta bir kez alınan sabit bağlantı dizesi.</summary>
public sealed class SabitBaglanti : IAjanBaglanti
{
    public SabitBaglanti(string baglantiDizesi) => BaglantiDizesi = baglantiDizesi;

    public string? BaglantiDizesi { get; }
}
