namespace TcmbKur.Core;

/// <summary>Sonuç uyarılarının kapsamı.</summary>
public enum UyariKapsami
{
    /// <summary>Müşteri/Logo tarafı: Logo veritabanı, veri bağlantısı, seçilen firmalar.</summary>
    Musteri,

    /// <summary>Bu uygulamanın kendi kurulumu veya yerel durumu.</summary>
    Ic,
}
