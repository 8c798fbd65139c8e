namespace Erp.Ajan.Ayarlar;

/// <summary>Ajanın anahtar/değer ayarları; ürün kendi ayar deposunu bağlar.</summary>
public interface IAyarDeposu
{
    Task<string?> OkuAsync(string anahtar, CancellationToken ct = default);
    /// <summary>Korunmuş (şifreli) saklanan değerin korunmuş hâli.</summary>
    Task<string?> KorunmusOkuAsync(string anahtar, CancellationToken ct = default);
    Task YazAsync(string anahtar, string? deger, CancellationToken ct = default);
    Task KorunmusYazAsync(string anahtar, string? korunmusDeger, CancellationToken ct = default);
    /// <summary>Tüm ayarlar; depo okunamazsa null.</summary>
    Task<IReadOnlyDictionary<string, string>?> TumuAsync(CancellationToken ct = default);
}

/// <summary>Sırları korur ve çözer; ürün kendi anahtar halkasını bağlar.</summary>
public interface ISirKoruyucu
{
    string Koru(string duz);
    /// <summary>Çözülemeyen değer için null.</summary>
    string? Coz(string korunmus);
}
